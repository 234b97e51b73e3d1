/*
 * Checks that EdgeWindow reports a closed window once for each kept browser process, and that
 * CloseAll ends the window without reporting it, using the msedge.exe found in TestInstall.Stubs.
 */
using System;
using System.Diagnostics;
using System.IO;
using LicenseTracker.Launcher;
using Xunit;

namespace LicenseTracker.Launcher.Tests
{
    public class EdgeWindowTests
    {
        /// The Edge stand-in writes its pid into the profile folder when it becomes the browser process.
        private static int WaitForBrowser(string profileDir, int previous)
        {
            string pidFile = Path.Combine(profileDir, "stand-in.pid");
            int pid = 0;
            // Skipping the previous pid keeps the file left by the first browser from being taken
            // for the second one.
            TestInstall.WaitFor(() => File.Exists(pidFile) && Int32.TryParse(File.ReadAllText(pidFile), out pid) && pid != previous);
            return pid;
        }

        [Fact]
        public void ClosedWindowIsReportedOnceAndCloseAllEndsItSilently()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // Stubs go first on PATH for the msedge.exe that Open starts; the finally block puts
            // the old PATH back.
            Environment.SetEnvironmentVariable("PATH", TestInstall.Stubs + Path.PathSeparator + path);
            try
            {
                using (var install = new TestInstall())
                {
                    LauncherPaths paths = install.Paths();
                    var window = new EdgeWindow(paths.WindowProfileDir, new LauncherLog(paths.LauncherLogFile));
                    int closed = 0;
                    window.WindowClosed += delegate { closed++; };

                    window.Open("http://127.0.0.1:9/");
                    int first = WaitForBrowser(paths.WindowProfileDir, 0);
                    // Killing the kept process acts as the user closing the window; the second
                    // Poll finds nothing kept, so closed stays 1.
                    Process.GetProcessById(first).Kill();
                    TestInstall.WaitFor(() => !TestInstall.Running(first));
                    window.Poll();
                    window.Poll();
                    Assert.Equal(1, closed);

                    window.Open("http://127.0.0.1:9/");
                    int second = WaitForBrowser(paths.WindowProfileDir, first);
                    // The first Poll forgot its process, so this Open kept the new one; CloseAll
                    // ends and forgets it, and the Poll below raises nothing.
                    window.CloseAll();
                    Assert.False(TestInstall.Running(second));
                    window.Poll();
                    Assert.Equal(1, closed);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
