/*
 * Checks how LauncherPaths keys a data folder, and that a copy marked portable runs with its data
 * folder passed to the server and written to its logs and runtime file.
 */
using System;
using System.Diagnostics;
using System.IO;
using LicenseTracker.Launcher;
using Xunit;

namespace LicenseTracker.Launcher.Tests
{
    public class LauncherPathsTests
    {
        [Fact]
        public void TwoSpellingsOfOneDataFolderShareTheInstanceKey()
        {
            // A trailing backslash and letter case do not change the key, so both spellings name
            // one instance, while a different folder gets a different key.
            string key = new LauncherPaths { DataDir = @"C:\Data\" }.InstanceKey();
            Assert.Equal(key, new LauncherPaths { DataDir = @"c:\data" }.InstanceKey());
            Assert.NotEqual(key, new LauncherPaths { DataDir = @"c:\other" }.InstanceKey());
        }

        [Fact]
        public void PortableCopyStartsWithEverythingUnderItsDataFolder()
        {
            using (var install = new TestInstall())
            {
                Directory.CreateDirectory(install.Dir);
                // cp and mono are called directly, so this test expects a Unix-like host with Mono
                // installed.
                Process.Start("cp", "-R \"" + TestInstall.Stubs + "/node\" \"" + TestInstall.Stubs + "/app\" \"" + install.Dir + "\"").WaitForExit();
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseTracker.exe"), Path.Combine(install.Dir, "LicenseTracker.exe"));
                // The empty portable.txt beside the exe is the marker under test; the log
                // assertions below expect it to bring portable mode.
                File.WriteAllText(Path.Combine(install.Dir, "portable.txt"), "");
                LauncherPaths paths = install.Paths();

                Process launcher = Process.Start(new ProcessStartInfo("mono", "\"" + paths.ExePath + "\" --background") { UseShellExecute = false });
                try
                {
                    Assert.Contains("\"dataDir\": \"" + paths.DataDir + "\"", TestInstall.ReadRuntime(paths));
                    Assert.Contains("portable mode", File.ReadAllText(paths.LauncherLogFile));
                    Assert.Contains("data folder: " + paths.DataDir, File.ReadAllText(paths.ServerLogFile));
                }
                finally
                {
                    // Under Mono a second launch cannot ask this one to quit, so it and its server are ended here.
                    launcher.Kill();
                    Process.GetProcessById(TestInstall.Number(File.ReadAllText(paths.RuntimeFile), "serverPid")).Kill();
                }
            }
        }
    }
}
