/*
 * Runs the launcher's whole lifetime on the UI thread. The constructor builds the log, settings,
 * window, server host and tray menu, then calls StartServer, which first checks that the data
 * folder can be written. Server Ready and Failed events arrive through Post and lead to
 * OnServerReady or OnServerFailed. OnServerReady records the port, writes runtime.json and opens
 * the window; OnServerFailed shows a modal dialog, then retries or quits. The ready, pendingOpen
 * and quitting flags let tray clicks and signals from later launches line up with startup. Quit
 * stops the server on a background thread and posts FinishQuit, which removes the runtime file and
 * ends the message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LicenseTracker.Launcher
{
    /// The running launcher: owns the server process, the window and the tray icon. Created on the main
    /// (UI) thread; every event delivered from a background thread (server events, signals from a second
    /// launch) is marshalled back with BeginInvoke on a hidden helper control, so all state is only ever
    /// touched from one thread.
    internal sealed class LauncherContext : ApplicationContext
    {
        private readonly LauncherPaths paths;
        private readonly LauncherLog log;
        private readonly LauncherSettings settings;
        private readonly ServerHost server;
        private readonly EdgeWindow window;
        private readonly NotifyIcon tray;
        private readonly Control invoker;   // hidden helper owning the handle non-UI threads post to
        /// <summary>
        /// Ticks every 1.5 seconds and calls window.Poll; it is started in OnServerReady and
        /// stopped in Quit, so it never runs before the first successful start.
        /// </summary>
        private readonly System.Windows.Forms.Timer pollTimer;
        /// <summary>
        /// True for a --background launch: no splash is shown, and on readiness the window opens
        /// only if an open was requested through pendingOpen.
        /// </summary>
        private readonly bool background;
        /// <summary>
        /// Kept as fields so the menu's Opening handler can refresh their enabled and checked state
        /// each time the menu is shown.
        /// </summary>
        private readonly ToolStripMenuItem openItem;
        private readonly ToolStripMenuItem lockItem;
        private readonly ToolStripMenuItem startupItem;

        /// <summary>
        /// Null in background mode and after CloseSplash; a foreground Retry in OnServerFailed
        /// creates a new one.
        /// </summary>
        private SplashForm splash;
        /// <summary>
        /// Set only by OnServerReady and cleared whenever a start begins or fails; it gates
        /// RequestOpen, LockNow and the Open and Lock menu items.
        /// </summary>
        private bool ready;
        private bool pendingOpen;   // the user asked to open the window before the server was ready
        /// <summary>
        /// Set once by Quit or OnSessionEnded; after that, Ready, Failed, open requests and further
        /// Quit calls all return early.
        /// </summary>
        private bool quitting;
        /// <summary>
        /// Blocks a second failure dialog while one is already showing modally.
        /// </summary>
        private bool failureShowing;
        /// <summary>
        /// Port of the last successful start, handed back to server.Start on a retry; zero until
        /// the server has been ready once.
        /// </summary>
        private int lastPort;

        /// <summary>
        /// Read by Main after Application.Run returns; set to 1 only when the user does not choose
        /// Retry after a startup failure.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Order matters here. The invoker handle must exist before any server event can be posted.
        /// The tray and splash are set up before StartServer because a data-folder failure shows
        /// its dialog synchronously, from inside this constructor.
        /// </summary>
        public LauncherContext(LauncherPaths paths, bool background)
        {
            this.paths = paths;
            this.background = background;
            log = new LauncherLog(paths.LauncherLogFile);
            settings = new LauncherSettings(paths.SettingsFile);
            log.Write("[launcher] License Tracker 3.0.0-alpha.1 launcher starting (pid " + Process.GetCurrentProcess().Id
                + (paths.Portable ? ", portable mode" : "") + (background ? ", background" : "") + ")");

            // Created up front on the UI thread and never shown; Post() relies on its handle being live
            // from now on.
            invoker = new Control();
            invoker.CreateControl();
            // Reading Handle forces the native handle to exist, because BeginInvoke throws when a
            // control has no handle yet.
            _ = invoker.Handle;

            window = new EdgeWindow(paths.WindowProfileDir, log);
            // Fires when the user closes the window; OnWindowClosed only shows the tray hint and
            // leaves the server running.
            window.WindowClosed += OnWindowClosed;

            server = new ServerHost(paths, log);
            // These handlers may run on a non-UI thread, so they only post the real work to the UI
            // thread.
            server.Ready += delegate { Post(delegate { OnServerReady(); }); };
            server.Failed += delegate (StartupFailure failure) { Post(delegate { OnServerFailed(failure); }); };

            // ----- tray menu -----
            var menu = new ContextMenuStrip();
            var header = new ToolStripMenuItem("License Tracker 3.0.0-alpha.1") { Enabled = false };
            openItem = new ToolStripMenuItem("Open License Tracker", null, delegate (object s, EventArgs e) { RequestOpen(); });
            openItem.Font = new System.Drawing.Font(openItem.Font, System.Drawing.FontStyle.Bold);
            lockItem = new ToolStripMenuItem("Lock now", null, delegate (object s, EventArgs e) { LockNow(); });
            var openData = new ToolStripMenuItem("Open data folder", null,
                delegate (object s, EventArgs e) { OpenFolder(paths.DataDir); });
            var openLogs = new ToolStripMenuItem("Open logs folder", null,
                delegate (object s, EventArgs e) { OpenFolder(paths.LogsDir); });
            startupItem = new ToolStripMenuItem("Start with Windows", null, delegate (object s, EventArgs e) { ToggleStartup(); });
            var quit = new ToolStripMenuItem("Quit License Tracker", null, delegate (object s, EventArgs e) { Quit(); });
            menu.Items.AddRange(new ToolStripItem[] {
                header, new ToolStripSeparator(),
                openItem, lockItem, new ToolStripSeparator(),
                openData, openLogs, startupItem, new ToolStripSeparator(), quit });
            // Runs every time the menu opens, so the items reflect current readiness and the
            // current registry state rather than values from construction time.
            menu.Opening += delegate {
                lockItem.Enabled = ready;
                openItem.Enabled = ready;
                // Uses the exception-swallowing check, so a registry error shows the item
                // unchecked instead of breaking the menu.
                startupItem.Checked = SafeStartupEnabled();
            };

            tray = new NotifyIcon();
            tray.Icon = Brand.LoadIcon(SystemInformation.SmallIconSize);
            tray.Text = "License Tracker (starting…)";
            tray.ContextMenuStrip = menu;
            tray.MouseClick += delegate (object s, MouseEventArgs e) {
                // Only a left click opens the window; a right click is left to the
                // ContextMenuStrip.
                if (e.Button == MouseButtons.Left) RequestOpen();
            };
            tray.Visible = true;

            pollTimer = new System.Windows.Forms.Timer();
            pollTimer.Interval = 1500;
            pollTimer.Tick += delegate { window.Poll(); };

            // Unsubscribed again in FinishQuit.
            SystemEvents.SessionEnded += OnSessionEnded;

            if (!background)
            {
                splash = new SplashForm("3.0.0-alpha.1");
                splash.Show();
            }
            StartServer();
        }

        /// A second launch asked for the window; called on a background thread.
        public void SignalOpen()
        {
            // After marshalling, RequestOpen either opens the window or, if the server is not
            // ready yet, records the request in pendingOpen.
            Post(delegate { RequestOpen(); });
        }

        /// A second launch asked us to quit; called on a background thread.
        public void SignalQuit()
        {
            // Uses the same Quit path as the tray menu item, run on the UI thread.
            Post(delegate { Quit(); });
        }

        // ------------------------------------------------------------------ server lifecycle

        private void StartServer()
        {
            // Cleared first so tray clicks and menu items treat the server as unavailable until
            // Ready fires again.
            ready = false;
            tray.Text = "License Tracker (starting…)";
            // When the check fails, it has already shown the failure dialog, so the server is not
            // started.
            if (!EnsureDataFolderWritable()) return;
            // Passes the fallback port remembered in settings and the port of the last successful
            // run, which is 0 before the first one.
            server.Start(settings.LastFallbackPort, ServerPortToReuse());
        }

        private int ServerPortToReuse()
        {
            return lastPort;
        }

        /// Creates the data folder and proves it can be written to; reports a startup failure otherwise.
        private bool EnsureDataFolderWritable()
        {
            // The probe file gets a random GUID name so it does not clash with existing files, and
            // it is deleted right away. Any exception, from creating the folder through deleting
            // the probe, counts as not writable.
            try
            {
                Directory.CreateDirectory(paths.DataDir);
                string probe = Path.Combine(paths.DataDir, ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                log.Write("[launcher] data folder not writable: " + ex.Message);
                // Reuses the server-failure path, so the user gets the same Retry or Quit choice;
                // Retry calls StartServer, which repeats this check.
                OnServerFailed(new StartupFailure {
                    Title = "License Tracker cannot use its data folder",
                    Message = "License Tracker keeps your encrypted vault here, but cannot write to it:\r\n\r\n"
                        + paths.DataDir + "\r\n\r\n" + ex.Message + "\r\n\r\n"
                        + (paths.Portable ? "Portable copies must live in a folder you can write to (not Program Files)."
                                          : "Check the folder's permissions, free disk space, and antivirus \"Controlled folder access\".") });
                return false;
            }
        }

        private void OnServerReady()
        {
            // A Ready event posted before Quit can still run afterwards; ignoring it keeps the
            // window and runtime file from coming back.
            if (quitting) return;
            ready = true;
            lastPort = server.Port;
            // Only a non-default port is remembered. If the server came up on another port because
            // the default was unavailable, that port is saved and offered to the next start; a
            // start on the default port leaves the saved value unchanged.
            if (server.Port != ServerHost.DefaultPort)
            {
                settings.LastFallbackPort = server.Port;
                settings.Save();
            }
            // Written only after the port is known, so runtime.json reports the port actually in
            // use.
            WriteRuntimeFile();
            tray.Text = "License Tracker";
            CloseSplash();
            pollTimer.Start();
            // A foreground launch always opens the window. A background launch opens it only if an
            // open was requested during startup, and pendingOpen is cleared so that request is
            // used once.
            if (!background || pendingOpen)
            {
                pendingOpen = false;
                window.Open(server.BaseUrl);
            }
        }

        private void OnServerFailed(StartupFailure failure)
        {
            // failureShowing blocks re-entry while the modal dialog runs its own message loop,
            // because posted Failed events can still be delivered during that loop.
            if (quitting || failureShowing) return;
            ready = false;
            // Removes runtime.json so it does not advertise a URL for a server that is not
            // running.
            DeleteRuntimeFile();
            CloseSplash();
            tray.Text = "License Tracker (stopped)";

            failureShowing = true;
            FailureChoice choice;
            using (var dialog = new FailureDialog(failure, paths.LauncherLogFile, paths.LogsDir))
            {
                // ShowDialog blocks here but keeps pumping messages, so Quit can run in the
                // meantime; that is why quitting is checked again afterwards.
                dialog.ShowDialog();
                choice = dialog.Choice;
            }
            failureShowing = false;
            if (quitting) return;

            if (choice == FailureChoice.Retry)
            {
                log.Write("[launcher] retrying after: " + failure.Title);
                // The splash was closed above, so a foreground retry needs a new one.
                if (!background && splash == null) { splash = new SplashForm("3.0.0-alpha.1"); splash.Show(); }
                // Makes the window open once the retry succeeds, even in background mode.
                pendingOpen = true;
                StartServer();
            }
            else
            {
                // Any choice other than Retry quits with exit code 1.
                ExitCode = 1;
                Quit();
            }
        }

        /// The user asked to open License Tracker (second launch, tray click / menu item).
        private void RequestOpen()
        {
            if (quitting) return;
            // Before readiness the request is only remembered, to be honoured by OnServerReady.
            // The splash is brought to the front so the click has a visible effect.
            if (!ready)
            {
                pendingOpen = true;
                if (splash != null) splash.Activate();
                return;
            }
            window.Open(server.BaseUrl);
        }

        private void LockNow()
        {
            if (!ready) return;
            // server.Lock runs on a pool thread so the UI does not wait for it; the balloon with
            // the result is posted back to the UI thread.
            ThreadPool.QueueUserWorkItem(delegate {
                bool ok = server.Lock();
                Post(delegate {
                    tray.ShowBalloonTip(3000, "License Tracker",
                        ok ? "Locked. Enter your master password to unlock." : "Could not lock License Tracker. See the log.",
                        ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
                });
            });
        }

        private void ToggleStartup()
        {
            try
            {
                // The new state is the opposite of what the registry reports right now, so the
                // toggle follows the actual setting rather than the menu's last checked state.
                bool enable = !StartupRegistration.IsEnabled(paths.ExePath);
                StartupRegistration.SetEnabled(paths.ExePath, enable);
                log.Write("[launcher] start with Windows: " + (enable ? "on" : "off"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not change the \"Start with Windows\" setting:\r\n\r\n" + ex.Message,
                    "License Tracker", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private bool SafeStartupEnabled()
        {
            try { return StartupRegistration.IsEnabled(paths.ExePath); }
            catch (Exception) { return false; }
        }

        private void OpenFolder(string folder)
        {
            try
            {
                // The folder is created first so Explorer has something to open on a fresh setup;
                // any failure is only logged.
                Directory.CreateDirectory(folder);
                // The path is quoted so a folder name containing spaces reaches Explorer as one
                // argument.
                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch (Exception ex)
            {
                log.Write("[launcher] could not open " + folder + ": " + ex.Message);
            }
        }

        private void OnWindowClosed()
        {
            // The user closed the window themselves (X / Alt+F4): the server keeps running so the
            // tracker stays alive in the tray. Say so once.
            if (quitting || settings.TrayHintShown) return;
            // Saved before the balloon so the hint appears once across restarts, not once per run.
            settings.TrayHintShown = true;
            settings.Save();
            tray.ShowBalloonTip(8000, "License Tracker",
                "License Tracker is still running in the tray. Quit from the tray icon to stop it.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Later calls return at once. The splash and window are closed synchronously. server.Stop,
        /// with a 5000 ms limit, then runs on a separate thread so the UI keeps pumping messages,
        /// and FinishQuit is posted back when it returns.
        /// </summary>
        public void Quit()
        {
            if (quitting) return;
            quitting = true;
            log.Write("[launcher] quitting");
            pollTimer.Stop();
            CloseSplash();
            tray.Text = "License Tracker (stopping…)";
            try { window.CloseAll(); } catch (Exception ex) { log.Write("[launcher] closing the window failed: " + ex.Message); }
            Thread stopper = new Thread(delegate () {
                server.Stop(5000);
                Post(delegate { FinishQuit(); });
            });
            // A background thread, so a stop that hangs cannot keep the process alive once the
            // message loop has ended.
            stopper.IsBackground = true;
            stopper.Start();
        }

        private void FinishQuit()
        {
            DeleteRuntimeFile();
            SystemEvents.SessionEnded -= OnSessionEnded;
            tray.Visible = false;
            tray.Dispose();
            log.Write("[launcher] stopped");
            // ExitThread ends Application.Run, so Main goes on to return ExitCode; this method is
            // reached only through the callback that Quit posts.
            ExitThread();
        }

        /// <summary>
        /// Runs once the session really ends (not when another application can still cancel it),
        /// synchronously with a shorter 3-second stop because Windows gives little time before
        /// ending the session; the tray is hidden but the context is not exited here.
        /// </summary>
        private void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            if (quitting) return;
            // Setting the flag makes a later Quit or server event do nothing.
            quitting = true;
            log.Write("[launcher] Windows session ending; stopping the server");
            server.Stop(3000);
            DeleteRuntimeFile();
            tray.Visible = false;
        }

        /// <summary>
        /// Builds the JSON by hand: version and dataDir pass through JsonEscape, while the URL and
        /// the numbers are appended as they are. Errors are logged and ignored, so a failed write
        /// does not stop the launcher.
        /// </summary>
        private void WriteRuntimeFile()
        {
            try
            {
                Directory.CreateDirectory(paths.LocalDir);
                var json = new StringBuilder();
                json.Append("{\r\n");
                json.Append("  \"url\": \"").Append(server.BaseUrl.TrimEnd('/')).Append("\",\r\n");
                json.Append("  \"port\": ").Append(server.Port).Append(",\r\n");
                json.Append("  \"launcherPid\": ").Append(Process.GetCurrentProcess().Id).Append(",\r\n");
                json.Append("  \"serverPid\": ").Append(server.ServerPid).Append(",\r\n");
                json.Append("  \"version\": \"").Append(JsonEscape("3.0.0-alpha.1")).Append("\",\r\n");
                json.Append("  \"dataDir\": \"").Append(JsonEscape(paths.DataDir)).Append("\"\r\n");
                json.Append("}\r\n");
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(paths.RuntimeFile, json.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                log.Write("[launcher] could not write runtime.json: " + ex.Message);
            }
        }

        private void DeleteRuntimeFile()
        {
            try
            {
                // Called after a failure, on quit and at session end; errors are ignored because
                // the file may already be gone or locked.
                if (File.Exists(paths.RuntimeFile)) File.Delete(paths.RuntimeFile);
            }
            catch (Exception) { }
        }

        private static string JsonEscape(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; for example C:\Data becomes C:\\Data.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void CloseSplash()
        {
            // Nulling the field makes repeated calls harmless and lets Retry create a fresh
            // splash.
            if (splash != null) { splash.Close(); splash.Dispose(); splash = null; }
        }

        /// Run on the UI thread. Never throws, even if the helper control is already gone.
        private void Post(MethodInvoker action)
        {
            try
            {
                // The call is skipped once the control is disposed. BeginInvoke queues the action
                // without waiting, and the InvalidOperationException it raises when no handle
                // exists is dropped.
                if (!invoker.IsDisposed) invoker.BeginInvoke(action);
            }
            catch (InvalidOperationException) { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the timer and the helper control owned here; the tray icon is disposed
                // separately in FinishQuit.
                pollTimer.Dispose();
                invoker.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
