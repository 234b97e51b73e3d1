namespace LicenseTracker.Launcher
{
    /// Why the local server could not be started, shown to the user in the failure dialog.
    internal sealed class StartupFailure
    {
        public string Title;
        public string Message;
        public string Details;
        /// <summary>
        /// Defaults to allowing a retry.
        /// </summary>
        public bool CanRetry = true;
    }
}
