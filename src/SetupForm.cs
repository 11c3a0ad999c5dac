/*
 * Installs a zip archive embedded in this executable into the per-user programs folder, behind a
 * fixed-layout dialog. The constructor builds the controls and hooks the install button to
 * RunInstallAsync. RunInstallAsync locks the options, then extracts every archive entry on a
 * worker thread and pushes progress back to the UI thread. Back on the UI thread it creates
 * shortcuts, writes the per-user uninstall key, may start the installed program, and closes.
 * CreateShortcut and RegisterUninstaller swallow their own exceptions, so neither can fail an
 * install whose files are already extracted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NDownloaderSetup
{
    public class SetupForm : Form
    {
        private Button btnInstall;
        private ProgressBar progress;
        private Label lblStatus;
        private CheckBox chkDesktop;
        private CheckBox chkLaunch;
        private EventHandler installHandler;

        public SetupForm()
        {
            this.Text = "N Downloader v1.0.8 - PC Setup";
            this.Size = new Size(480, 340);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(14, 18, 24);
            this.ForeColor = Color.White;
            this.Font = new Font("Segoe UI", 10f);
            
            try
            {
                // The icon is read from this executable's own file; if that fails the empty catch
                // leaves the default form icon.
                this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            }
            catch { }

            Label lblTitle = new Label()
            {
                Text = "N Downloader",
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                ForeColor = Color.FromArgb(29, 216, 184),
                AutoSize = true,
                Location = new Point(28, 22)
            };
            this.Controls.Add(lblTitle);

            Label lblSub = new Label()
            {
                Text = "Install N Downloader (v1.0.8) on your Windows PC.\nIncludes bundled FFmpeg && Java runtime.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(170, 180, 195),
                AutoSize = true,
                Location = new Point(30, 68)
            };
            this.Controls.Add(lblSub);

            chkDesktop = new CheckBox()
            {
                Text = "Create Desktop && Start Menu shortcuts",
                Checked = true,
                AutoSize = true,
                ForeColor = Color.White,
                Location = new Point(32, 125)
            };
            this.Controls.Add(chkDesktop);

            chkLaunch = new CheckBox()
            {
                Text = "Launch N Downloader after installation",
                Checked = true,
                AutoSize = true,
                ForeColor = Color.White,
                Location = new Point(32, 155)
            };
            this.Controls.Add(chkLaunch);

            progress = new ProgressBar()
            {
                Location = new Point(32, 195),
                Size = new Size(400, 22),
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(progress);

            // This path is built the same way in RunInstallAsync, so both places must change
            // together or the label will name a folder the installer never uses.
            lblStatus = new Label()
            {
                Text = "Ready to install to " + Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "N Downloader"),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Color.FromArgb(150, 160, 175),
                AutoSize = false,
                Size = new Size(400, 22),
                Location = new Point(32, 222)
            };
            this.Controls.Add(lblStatus);

            btnInstall = new Button()
            {
                Text = "Install Now",
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(29, 216, 184),
                ForeColor = Color.FromArgb(12, 15, 20),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(160, 40),
                Location = new Point(272, 248),
                Cursor = Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            installHandler = async (s, e) =>
            {
                await RunInstallAsync();
            };
            btnInstall.Click += installHandler;
            this.Controls.Add(btnInstall);
        }

        async Task RunInstallAsync()
        {
            // Disabling these stops a second click from starting a parallel extraction and freezes
            // the checkbox choices for the run; the catch block later re-enables only the button,
            // so a retry keeps those choices.
            btnInstall.Enabled = false;
            chkDesktop.Enabled = false;
            chkLaunch.Enabled = false;

            string targetDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "N Downloader");

            try
            {
                lblStatus.Text = "Preparing installation folder...";
                progress.Value = 5;

                await Task.Run(() =>
                {
                    // Clean target directory if it exists
                    if (Directory.Exists(targetDir))
                    {
                        // A failed delete is ignored, so extraction then writes into the existing
                        // folder; overwrite is on, so files in the archive are replaced and any
                        // other old files remain.
                        try { Directory.Delete(targetDir, true); } catch { }
                    }
                    Directory.CreateDirectory(targetDir);

                    // Read embedded payload.zip
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        // Progress runs from 5 to 90 across the entries: with 170 entries, after
                        // the 85th the value is 5 + 85 * 85 / 170 = 47. Math.Max keeps an empty
                        // archive from dividing by zero.
                        int total = archive.Entries.Count;
                        int done = 0;

                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            done++;
                            string destPath = Path.Combine(targetDir, entry.FullName);
                            string parentDir = Path.GetDirectoryName(destPath);
                            if (!string.IsNullOrEmpty(parentDir))
                            {
                                Directory.CreateDirectory(parentDir);
                            }

                            // An entry with an empty Name is a folder entry (its FullName ends in
                            // a slash), so only its directory is created above and nothing is
                            // extracted.
                            if (!string.IsNullOrEmpty(entry.Name))
                            {
                                entry.ExtractToFile(destPath, true);
                            }

                            int pct = 5 + (int)((done * 85.0) / Math.Max(1, total));
                            // Invoke blocks the worker until the UI thread has applied the update,
                            // because controls may only be touched on the thread that created
                            // them.
                            this.Invoke(new Action(() =>
                            {
                                // The cap keeps the bar at or below 90 during extraction, leaving
                                // the rest for the shortcut and registry steps.
                                progress.Value = Math.Min(90, pct);
                                lblStatus.Text = "Installing: " + entry.Name;
                            }));
                        }
                    }
                });

                // Finalize Shortcuts
                string targetExe = Path.Combine(targetDir, "N Downloader.exe");

                // After the await this code runs on the UI thread again through the Windows Forms
                // synchronization context, so the checkboxes and label are read directly.
                if (chkDesktop.Checked)
                {
                    lblStatus.Text = "Creating shortcuts...";
                    string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    CreateShortcut(Path.Combine(desktopDir, "N Downloader.lnk"), targetExe, targetDir);

                    string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
                    CreateShortcut(Path.Combine(startMenu, "N Downloader.lnk"), targetExe, targetDir);
                }

                // Registry uninstaller entry
                RegisterUninstaller(targetDir, targetExe);

                progress.Value = 100;
                lblStatus.Text = "Installation complete!";
                btnInstall.Text = "Finish";
                btnInstall.Click -= installHandler;

                // The executable name is fixed here and extraction never confirms it was in the
                // archive, so the launch is skipped when the file is absent rather than letting
                // Process.Start throw.
                if (chkLaunch.Checked && File.Exists(targetExe))
                {
                    Process.Start(new ProcessStartInfo(targetExe) { WorkingDirectory = targetDir });
                }

                MessageBox.Show(this, "N Downloader has been installed successfully!", "N Downloader Setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Closing the only form ends Application.Run in Main and so exits the installer.
                this.Close();
            }
            catch (Exception ex)
            {
                // Any failure in extraction lands here, for example a missing "payload.zip"
                // resource, which yields a null stream that the ZipArchive constructor rejects.
                MessageBox.Show(this, "Installation error: " + ex.Message, "N Downloader Setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnInstall.Enabled = true;
            }
        }

        /// <summary>
        /// Creates a .lnk file through the WScript.Shell COM object, using late binding with
        /// dynamic. The ",0" suffix selects the first icon resource in the target executable. Any
        /// failure, such as an unregistered ProgID making Activator.CreateInstance throw, is
        /// swallowed, so a missing shortcut never stops the install.
        /// </summary>
        static void CreateShortcut(string lnkPath, string targetExe, string workDir)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(t);
                dynamic shortcut = shell.CreateShortcut(lnkPath);
                shortcut.TargetPath = targetExe;
                shortcut.WorkingDirectory = workDir;
                shortcut.IconLocation = targetExe + ",0";
                shortcut.Description = "Download and watch videos and music from YouTube and 1800+ sites";
                shortcut.Save();
            }
            catch { }
        }

        /// <summary>
        /// Writes the Add/Remove Programs entry under HKEY_CURRENT_USER, which needs no
        /// administrator rights. CreateSubKey opens the key if it already exists, so a reinstall
        /// overwrites the same values. EstimatedSize is in kilobytes, about 210 MB here. NoModify
        /// and NoRepair set to 1 hide those buttons. The uninstall path is quoted because the
        /// folder name contains a space.
        /// </summary>
        static void RegisterUninstaller(string targetDir, string exePath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NDownloader"))
                {
                    key.SetValue("DisplayName", "N Downloader");
                    key.SetValue("DisplayVersion", "1.0.8");
                    key.SetValue("Publisher", "N Downloader");
                    key.SetValue("DisplayIcon", exePath);
                    key.SetValue("InstallLocation", targetDir);
                    key.SetValue("UninstallString", "\"" + Path.Combine(targetDir, "Uninstall.exe") + "\"");
                    key.SetValue("EstimatedSize", 215000, RegistryValueKind.DWord);
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment, and the WScript.Shell COM object used
        /// for shortcuts runs on this thread too.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
        }
    }
}
