using System;
using Microsoft.Win32;

namespace LicenseTracker.Launcher
{
    /// "Start with Windows": a value under the current user's Run key that starts this exe in the
    /// background at sign-in. Per-user, matching the per-user install, so no elevation is needed.
    internal static class StartupRegistration
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "License Tracker";

        /// True only when the Run value starts this very exe; one left by another copy does not count.
        public static bool IsEnabled(string exePath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                string value = key == null ? null : key.GetValue(ValueName) as string;
                return String.Equals(value, Command(exePath), StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void SetEnabled(string exePath, bool enable)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (enable) key.SetValue(ValueName, Command(exePath));
                else key.DeleteValue(ValueName, false);
            }
        }

        private static string Command(string exePath)
        {
            return "\"" + exePath + "\" --background";
        }
    }
}
