/*
 * Runs the real SetupForm as Main does, on an STA thread with Application.Run, clicks Install Now
 * once the form is shown and closes each message box it raises. Each test first points
 * XDG_DATA_HOME, which Mono reads for LocalApplicationData, at a new temp folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace NDownloaderSetup.Tests
{
    public class SetupFormTests
    {
        // Mono's WindowsFormsSynchronizationContext posts through a control made on the first UI
        // thread, so every test runs its form on this one STA thread for the await in
        // RunInstallAsync to come back.
        static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static SetupFormTests()
        {
            var ui = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); })
            {
                IsBackground = true
            };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        readonly string dataHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string ProgramsDir => Path.Combine(dataHome, "Programs");
        string TargetDir => Path.Combine(ProgramsDir, "N Downloader");

        public SetupFormTests()
        {
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        // Starts the form, clicks Install Now once it is shown, closes each message box and, once
        // the install has gone on past it, hands the form to afterMessageBox on the UI thread.
        // Returns whether Application.Run ended within the time allowed.
        static bool RunSetup(Action<SetupForm> afterMessageBox)
        {
            var ended = new ManualResetEventSlim();
            uiWork.Add(() =>
            {
                var form = new SetupForm();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                bool boxClosed = false;
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        box.Close();
                        boxClosed = true;
                    }
                    else if (boxClosed)
                    {
                        boxClosed = false;
                        afterMessageBox(form);
                    }
                };
                form.Shown += (s, e) =>
                {
                    timer.Start();
                    InstallButton(form).PerformClick();
                };
                Application.Run(form);
                timer.Dispose();
                ended.Set();
            });
            return ended.Wait(TimeSpan.FromSeconds(60));
        }

        static Button InstallButton(Form form) =>
            form.Controls.OfType<Button>().Single(c => c.Text == "Install Now");

        [Fact]
        public void InstallReplacesTargetRegistersAndLaunches()
        {
            Directory.CreateDirectory(TargetDir);
            File.WriteAllText(Path.Combine(TargetDir, "stale.txt"), "old");

            Assert.True(RunSetup(form => { }), "the form did not close after the success message");

            Assert.False(File.Exists(Path.Combine(TargetDir, "stale.txt")));
            Assert.True(File.Exists(Path.Combine(TargetDir, "N Downloader.exe")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NDownloader"))
            {
                Assert.Equal(TargetDir, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(TargetDir, "Uninstall.exe") + "\"", key.GetValue("UninstallString"));
            }
            string started = Path.Combine(TargetDir, "started.txt");
            string startedIn = "";
            for (int i = 0; i < 300 && startedIn == ""; i++)
            {
                Thread.Sleep(100);
                if (File.Exists(started)) startedIn = File.ReadAllText(started).Trim();
            }
            Assert.Equal(TargetDir, startedIn);
        }

        [Fact]
        public void FailureShowsErrorAndAllowsRetryWithOptionsLocked()
        {
            File.WriteAllText(ProgramsDir, "a file where the folder should be");
            bool? installEnabled = null, optionsEnabled = null;

            Assert.True(RunSetup(form =>
            {
                installEnabled = InstallButton(form).Enabled;
                optionsEnabled = form.Controls.OfType<CheckBox>().Any(c => c.Enabled);
                form.Close();
            }), "no error message box closed the run");

            Assert.True(installEnabled);
            Assert.False(optionsEnabled);
        }
    }
}
