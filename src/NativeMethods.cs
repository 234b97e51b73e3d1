using System.Runtime.InteropServices;

namespace LicenseTracker.Launcher
{
    internal static class NativeMethods
    {
        /// Lets the given process (-1: any process) bring its window to the foreground, which Windows
        /// otherwise allows only to the process the user is interacting with.
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllowSetForegroundWindow(int processId);
    }
}
