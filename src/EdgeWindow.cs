using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LicenseTracker.Launcher
{
    /// The tracker's window: Microsoft Edge in app mode on its own profile folder. The first Edge
    /// process started on that profile is its browser process and lives while any of its windows is
    /// open; a later start hands its window to it and ends. Only that first process is kept, so its
    /// end tells that the user has closed the window.
    internal sealed class EdgeWindow
    {
        private readonly string profileDir;
        private readonly LauncherLog log;
        private Process browser;

        /// Raised by Poll when the user has closed the window.
        public event Action WindowClosed;

        public EdgeWindow(string profileDir, LauncherLog log)
        {
            this.profileDir = profileDir;
            this.log = log;
        }

        public void Open(string url)
        {
            try
            {
                // Through the shell, so Windows finds msedge.exe by its App Paths entry.
                var info = new ProcessStartInfo("msedge.exe",
                    "--app=" + url + " --user-data-dir=\"" + profileDir + "\" --no-first-run");
                info.UseShellExecute = true;
                Process started = Process.Start(info);
                log.Write("[window] opening " + url);
                if (browser == null) browser = started;
                else if (started != null) started.Dispose();
            }
            catch (Exception ex)
            {
                log.Write("[window] could not start Microsoft Edge: " + ex.Message);
                MessageBox.Show("License Tracker could not open its window in Microsoft Edge:\r\n\r\n" + ex.Message
                    + "\r\n\r\nLicense Tracker is still running at " + url, "License Tracker",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// Raises WindowClosed once the kept browser process has ended, and forgets it so that the next
        /// Open starts a new one.
        public void Poll()
        {
            if (browser == null || !browser.HasExited) return;
            browser.Dispose();
            browser = null;
            log.Write("[window] closed");
            if (WindowClosed != null) WindowClosed();
        }

        /// Closes the window for Quit: asks Edge to close, then kills it. Raises no WindowClosed.
        public void CloseAll()
        {
            if (browser == null) return;
            Process closing = browser;
            browser = null;
            try
            {
                if (!closing.HasExited && !(closing.CloseMainWindow() && closing.WaitForExit(3000))) closing.Kill();
            }
            finally
            {
                closing.Dispose();
            }
        }
    }
}
