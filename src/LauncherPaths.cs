using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace LicenseTracker.Launcher
{
    /// Where the install lives, whether it runs as a portable copy, and where the user's data and
    /// settings go. For an installed copy, data and settings are per-user (matching the installer's
    /// per-user install). Portable mode - for example a USB drive - stores everything under the
    /// install folder.
    internal sealed class LauncherPaths
    {
        /// The product's folder name under Environment.SpecialFolder.ApplicationData / LocalApplicationData.
        public const string AppFolderName = "License Tracker";

        public string ExePath;
        public string InstallDir;
        public string NodeExe;
        public string AppDir;
        public string ServerJs;
        public bool Portable;
        public string DataDir;
        public string LocalDir;       // per-user settings, logs, window profile, runtime file
        public string LogsDir;
        public string WindowProfileDir;
        public string SettingsFile;
        public string RuntimeFile;
        public string LauncherLogFile;
        public string ServerLogFile;

        public static LauncherPaths Resolve()
        {
            LauncherPaths paths = new LauncherPaths();
            paths.ExePath = Application.ExecutablePath;
            paths.InstallDir = Path.GetDirectoryName(paths.ExePath);
            paths.NodeExe = Path.Combine(paths.InstallDir, "node", "node.exe");
            paths.AppDir = Path.Combine(paths.InstallDir, "app");
            paths.ServerJs = Path.Combine(paths.AppDir, "dist", "server.js");
            // The mere presence of portable.txt beside the exe switches to portable mode; its
            // content is not read.
            paths.Portable = File.Exists(Path.Combine(paths.InstallDir, "portable.txt"));
            if (paths.Portable)
            {
                paths.DataDir = Path.Combine(paths.InstallDir, "data");
                // In portable mode settings, logs and the runtime file sit inside the data folder
                // too.
                paths.LocalDir = paths.DataDir;
            }
            else
            {
                paths.DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolderName);
                paths.LocalDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);
            }
            paths.LogsDir = Path.Combine(paths.LocalDir, "logs");
            paths.WindowProfileDir = Path.Combine(paths.LocalDir, "window");
            paths.SettingsFile = Path.Combine(paths.LocalDir, "launcher.ini");
            paths.RuntimeFile = Path.Combine(paths.LocalDir, "runtime.json");
            paths.LauncherLogFile = Path.Combine(paths.LogsDir, "launcher.log");
            paths.ServerLogFile = Path.Combine(paths.LogsDir, "server.log");
            return paths;
        }

        /// Every launch against the same data folder shares this key, so a second launch finds the first one.
        /// It includes the Windows user: two users launching this on one machine each get their own tracker.
        public string InstanceKey()
        {
            // Falls back to the user name if the SID cannot be read.
            string userKey = "user";
            try
            {
                userKey = WindowsIdentity.GetCurrent().User.Value;
            }
            catch (Exception) { userKey = Environment.UserName; }
            // Full path, no trailing backslash and lower case, so "C:\Data\" and "c:\data" give
            // the same key.
            string canonical = Path.GetFullPath(DataDir).TrimEnd('\\').ToLowerInvariant();
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) { hash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)); }
            var suffix = new StringBuilder();
            // The first 8 hash bytes become 16 hex characters, e.g.
            // "LicenseTracker.S-1-5-21-….3fa9c0…".
            for (int i = 0; i < 8; i++) suffix.Append(hash[i].ToString("x2"));
            return "LicenseTracker." + userKey + "." + suffix;
        }
    }
}
