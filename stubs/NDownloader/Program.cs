/*
 * Stand-in for the installed program, which is not part of this project: the setup's build zips
 * this program's output into payload.zip. When started it appends the folder it was started in to
 * started.txt in its working folder, and does nothing else.
 */
using System;
using System.IO;

namespace NDownloader
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            File.AppendAllText("started.txt", Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
