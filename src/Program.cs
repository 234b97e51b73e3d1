/*
 * Allows one launcher per Windows user and data folder. A named mutex derived from
 * LauncherPaths.InstanceKey decides which process is first, and two named auto-reset events carry
 * open and quit requests from later launches. The first instance builds a LauncherContext, starts
 * a thread that turns those events into SignalOpen or SignalQuit, and runs the message loop until
 * the context exits. A later launch only sets an event; with --quit it also waits for the first
 * instance to release the mutex.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace LicenseTracker.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// How long a --quit launch waits for the running instance to give up the mutex: 20
        /// seconds.
        /// </summary>
        private const int QuitWaitMs = 20000;

        [STAThread]
        private static int Main(string[] args)
        {
            bool quit = HasFlag(args, "--quit");
            bool background = HasFlag(args, "--background");
            LauncherPaths paths = LauncherPaths.Resolve();
            string key = paths.InstanceKey();

            bool first;
            // With initiallyOwned true, only the process that actually creates the mutex owns it
            // and gets first true; the Local\ prefix scopes all three names to the current
            // session.
            Mutex instance = new Mutex(true, @"Local\" + key + ".instance", out first);
            EventWaitHandle openSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + key + ".open");
            EventWaitHandle quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + key + ".quit");

            if (!first)
            {
                return SignalRunningInstance(instance, openSignal, quitSignal, quit, background);
            }

            // ----- this is the first instance: start the server, then the window, then the tray icon -----
            try
            {
                // Nothing is started, and the finally block still releases and disposes the
                // handles.
                if (quit) return 0;     // launched to quit but nothing was running

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                LauncherContext context = new LauncherContext(paths, background);

                Thread signalListener = new Thread(delegate () {
                    WaitHandle[] signals = new WaitHandle[] { openSignal, quitSignal };
                    while (true)
                    {
                        // WaitAny returns the index of the signalled event: 0 means open and the
                        // loop waits again, while 1 means quit and the loop ends after posting
                        // Quit.
                        int which = WaitHandle.WaitAny(signals);
                        if (which == 0) context.SignalOpen();     // another launch wants the window
                        else { context.SignalQuit(); break; }     // another launch asked us to quit
                    }
                });
                // Marked as background so it cannot keep the process alive once Main returns.
                signalListener.IsBackground = true;
                signalListener.Name = "instance-signals";
                signalListener.Start();

                Application.Run(context);
                return context.ExitCode;
            }
            finally
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that case is ignored.
                try { instance.ReleaseMutex(); } catch (ApplicationException) { }
                instance.Dispose();
                openSignal.Dispose();
                quitSignal.Dispose();
            }
        }

        /// This process was launched again while another instance was running: hand it the work and let
        /// this process exit. Returns the process exit code.
        private static int SignalRunningInstance(Mutex instance, EventWaitHandle openSignal,
                                                 EventWaitHandle quitSignal, bool quit, bool background)
        {
            try
            {
                if (!quit)
                {
                    // A background launch sends nothing, so a second start at sign-in leaves the
                    // running instance's window alone.
                    if (!background)
                    {
                        // Let the running instance raise its window even though that process did not start
                        // this one.
                        NativeMethods.AllowSetForegroundWindow(-1);
                        openSignal.Set();
                    }
                    return 0;
                }

                quitSignal.Set();
                bool released;
                // Acquiring the mutex means the first instance released it or exited.
                // AbandonedMutexException still grants ownership, so it counts as released and
                // must be released here too.
                try { released = instance.WaitOne(QuitWaitMs); }
                catch (AbandonedMutexException) { released = true; }
                if (released) instance.ReleaseMutex();
                return released ? 0 : 1;
            }
            finally
            {
                instance.Dispose();
                openSignal.Dispose();
                quitSignal.Dispose();
            }
        }

        /// <summary>
        /// Matches either --name or /name without regard to case; for example, both --Quit and
        /// /quit match --quit.
        /// </summary>
        private static bool HasFlag(string[] args, string flag)
        {
            foreach (string arg in args)
            {
                if (String.Equals(arg, flag, StringComparison.OrdinalIgnoreCase)) return true;
                if (String.Equals(arg, "/" + flag.TrimStart('-'), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
