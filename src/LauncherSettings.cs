using System;
using System.IO;

namespace LicenseTracker.Launcher
{
    /// The launcher's own settings, kept in launcher.ini as key=value lines. A missing or unreadable
    /// file gives the defaults, so a first run and a damaged file behave the same.
    internal sealed class LauncherSettings
    {
        private readonly string file;

        /// The last port other than 5555 the server ran on, 0 when there is none.
        public int LastFallbackPort;
        /// Whether the user has been told once that closing the window leaves the tracker in the tray.
        public bool TrayHintShown;

        public LauncherSettings(string file)
        {
            this.file = file;
            try
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    if (key == "LastFallbackPort") Int32.TryParse(value, out LastFallbackPort);
                    else if (key == "TrayHintShown") Boolean.TryParse(value, out TrayHintShown);
                }
            }
            catch (Exception) { }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "LastFallbackPort=" + LastFallbackPort + "\r\nTrayHintShown=" + TrayHintShown + "\r\n");
        }
    }
}
