/*
 * Toggles the real Run value under the current user's key, checks that IsEnabled accepts only the
 * exact command for the given exe path, then restores any value the user had.
 */
using System.IO;
using LicenseTracker.Launcher;
using Microsoft.Win32;
using Xunit;

namespace LicenseTracker.Launcher.Tests
{
    public class StartupRegistrationTests
    {
        [Fact]
        public void StartWithWindowsTogglesTheRunEntryOfThisExeOnly()
        {
            const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            object saved = Registry.GetValue(@"HKEY_CURRENT_USER\" + RunKey, "License Tracker", null);
            string exe = Path.Combine(Path.GetTempPath(), "License Tracker", "LicenseTracker.exe");
            try
            {
                StartupRegistration.SetEnabled(exe, true);
                Assert.True(StartupRegistration.IsEnabled(exe));
                // The same file name in another folder gives a different quoted command, so it
                // counts as not enabled.
                Assert.False(StartupRegistration.IsEnabled(Path.Combine(Path.GetTempPath(), "LicenseTracker.exe")));
                StartupRegistration.SetEnabled(exe, false);
                Assert.False(StartupRegistration.IsEnabled(exe));
            }
            finally
            {
                // The user's own entry, if any, is put back.
                if (saved != null) Registry.SetValue(@"HKEY_CURRENT_USER\" + RunKey, "License Tracker", saved);
            }
        }
    }
}
