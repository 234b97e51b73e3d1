using System;
using System.IO;

namespace LicenseTracker.Launcher
{
    /// Appends timestamped lines to a log file. Called from the UI thread and from background threads
    /// alike, so writes are serialised; a failed write is dropped, since logging must never stop the
    /// launcher (the logs folder may be the very folder that cannot be written).
    internal sealed class LauncherLog
    {
        private readonly string file;
        private readonly object sync = new object();

        public LauncherLog(string file)
        {
            this.file = file;
        }

        public void Write(string line)
        {
            lock (sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + "\r\n");
                }
                catch (Exception) { }
            }
        }
    }
}
