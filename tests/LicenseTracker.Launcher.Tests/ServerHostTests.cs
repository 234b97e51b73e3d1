/*
 * Drives ServerHost, and the whole launcher, against a TestInstall: start, health checks, quit,
 * port fallback, lock, and failures before the server is ready. Launcher runs share one STA thread
 * and end with SignalQuit, while ServerHost runs start with no remembered ports and are awaited
 * until Ready or Failed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LicenseTracker.Launcher;
using Xunit;

namespace LicenseTracker.Launcher.Tests
{
    public class ServerHostTests
    {
        /// Mono runs message loops on one thread only, so every launcher of these tests runs on this one.
        private static readonly BlockingCollection<Action> uiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            // The loop blocks while the collection is empty and runs queued actions one at a time,
            // in order; as a background thread it does not keep the test run alive.
            var ui = new Thread(delegate () { foreach (Action action in work.GetConsumingEnumerable()) action(); });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return work;
        }

        /// Runs the launcher in the background as Program does, waits for runtime.json, then quits it.
        private static string RunUntilReadyThenQuit(LauncherPaths paths)
        {
            LauncherContext context = null;
            var ended = new ManualResetEvent(false);
            uiThread.Add(delegate {
                // runtime.json comes from this running launcher, so context has been set by the
                // time ReadRuntime returns and SignalQuit is called on it.
                context = new LauncherContext(paths, true);
                Application.Run(context);
                ended.Set();
            });
            string runtime = TestInstall.ReadRuntime(paths);
            context.SignalQuit();
            Assert.True(ended.WaitOne(20000));
            Assert.Equal(0, context.ExitCode);
            Assert.False(File.Exists(paths.RuntimeFile));
            return runtime;
        }

        [Fact]
        public void StartsTheServerAndQuitStopsIt()
        {
            using (var install = new TestInstall())
            {
                LauncherPaths paths = install.Paths();
                string runtime = RunUntilReadyThenQuit(paths);
                int port = TestInstall.Number(runtime, "port");
                Assert.Contains("\"url\": \"http://127.0.0.1:" + port + "\"", runtime);
                Assert.False(TestInstall.Running(TestInstall.Number(runtime, "serverPid")));
                // ServerHost redirects the server's output into server.log, so this line shows
                // that the health checks reached the server.
                Assert.Contains("GET /api/health", File.ReadAllText(paths.ServerLogFile));
            }
        }

        [Fact]
        public void FallbackPortIsRememberedAndReused()
        {
            var taken = new TcpListener(IPAddress.Loopback, ServerHost.DefaultPort);
            // With 5555 held, the first run falls back to a port the system hands out and saves it
            // as LastFallbackPort; in the second run 5555 is still taken, so that saved port is
            // reached among the candidates and bound again.
            try { taken.Start(); } catch (SocketException) { }   // already taken by someone else serves as well
            using (var install = new TestInstall())
            {
                try
                {
                    LauncherPaths paths = install.Paths();
                    int first = TestInstall.Number(RunUntilReadyThenQuit(paths), "port");
                    Assert.NotEqual(ServerHost.DefaultPort, first);
                    Assert.Equal(first, new LauncherSettings(paths.SettingsFile).LastFallbackPort);
                    Assert.Equal(first, TestInstall.Number(RunUntilReadyThenQuit(paths), "port"));
                }
                finally
                {
                    taken.Stop();
                }
            }
        }

        private static ServerHost StartAndWait(LauncherPaths paths, out StartupFailure failure)
        {
            var server = new ServerHost(paths, new LauncherLog(paths.LauncherLogFile));
            var done = new ManualResetEvent(false);
            StartupFailure failed = null;
            server.Ready += delegate { done.Set(); };
            server.Failed += delegate (StartupFailure f) { failed = f; done.Set(); };
            // With 0 for both ports, PickPort tries only 5555 before asking the system for one;
            // failed is set before done, so it is readable once WaitOne returns.
            server.Start(0, 0);
            Assert.True(done.WaitOne(30000));
            failure = failed;
            return server;
        }

        [Fact]
        public void LockLocksTheRunningServerOnly()
        {
            using (var install = new TestInstall())
            {
                StartupFailure failure;
                ServerHost server = StartAndWait(install.Paths(), out failure);
                Assert.Null(failure);
                Assert.True(server.Lock());
                Assert.Contains("Locked", new WebClient { Proxy = null }.DownloadString(server.BaseUrl));
                server.Stop(5000);
                Assert.False(TestInstall.Running(server.ServerPid));
                // With the server gone, the POST gets no answer, and Answers turns the
                // WebException into false.
                Assert.False(server.Lock());
            }
        }

        [Fact]
        public void ServerThatEndsBeforeReadyFailsWithItsOutput()
        {
            using (var install = new TestInstall())
            {
                string script = Path.Combine(install.Dir, "server.js");
                Directory.CreateDirectory(install.Dir);
                // The script exits with code 3 without ever answering api/health; Run's wait loop
                // sees the exit, and Ended puts the exit code and the tail of server.log,
                // including the printed line, into Details.
                File.WriteAllText(script, "console.log('vault is damaged'); process.exit(3);");
                StartupFailure failure;
                StartAndWait(install.Paths(script), out failure);
                Assert.True(failure.CanRetry);
                Assert.Contains("Exit code: 3", failure.Details);
                Assert.Contains("vault is damaged", failure.Details);
            }
        }

        [Fact]
        public void MissingServerFailsWithoutRetry()
        {
            using (var install = new TestInstall())
            {
                StartupFailure failure;
                // No file is written at this path, so Run stops at its File.Exists check with a
                // failure that names the file and offers no retry.
                StartAndWait(install.Paths(Path.Combine(install.Dir, "server.js")), out failure);
                Assert.False(failure.CanRetry);
                Assert.Contains("server.js", failure.Message);
            }
        }
    }
}
