using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LicenseTracker.Launcher
{
    /// Runs the tracker's local web server: the bundled node.exe on app\dist\server.js, bound to
    /// 127.0.0.1 on a port the launcher picks. Start returns at once; Ready and Failed are raised from a
    /// background thread that waits for the server and then watches it until it ends.
    internal sealed class ServerHost
    {
        public const int DefaultPort = 5555;
        private const int ReadyTimeoutMs = 30000;

        private readonly LauncherPaths paths;
        private readonly LauncherLog log;
        private readonly LauncherLog serverLog;
        private readonly object sync = new object();
        private Process process;    // the running server; null once Stop has taken it

        public event Action Ready;
        public event Action<StartupFailure> Failed;

        public int Port { get; private set; }
        public int ServerPid { get; private set; }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        public ServerHost(LauncherPaths paths, LauncherLog log)
        {
            this.paths = paths;
            this.log = log;
            serverLog = new LauncherLog(paths.ServerLogFile);
        }

        public void Start(int lastFallbackPort, int portToReuse)
        {
            Thread runner = new Thread(delegate () { Run(lastFallbackPort, portToReuse); });
            runner.IsBackground = true;
            runner.Name = "server";
            runner.Start();
        }

        private void Run(int lastFallbackPort, int portToReuse)
        {
            // A Retry starts again over whatever is left of the previous server.
            Stop(5000);
            foreach (string part in new string[] { paths.NodeExe, paths.ServerJs })
            {
                if (File.Exists(part)) continue;
                log.Write("[server] missing " + part);
                Fail(new StartupFailure {
                    Title = "License Tracker is incomplete",
                    Message = "A file License Tracker needs is missing:\r\n\r\n" + part + "\r\n\r\nReinstall License Tracker to repair it.",
                    CanRetry = false });
                return;
            }

            int port = PickPort(portToReuse, lastFallbackPort);
            var info = new ProcessStartInfo(paths.NodeExe, "\"" + paths.ServerJs + "\"");
            info.WorkingDirectory = paths.AppDir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["PORT"] = port.ToString();
            info.EnvironmentVariables["LICENSE_TRACKER_DATA_DIR"] = paths.DataDir;
            var started = new Process { StartInfo = info };
            started.OutputDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) serverLog.Write(e.Data); };
            started.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) serverLog.Write(e.Data); };
            try
            {
                started.Start();
            }
            catch (Exception ex)
            {
                log.Write("[server] could not start " + paths.NodeExe + ": " + ex.Message);
                Fail(new StartupFailure {
                    Title = "License Tracker could not start its server",
                    Message = "Starting the server failed:\r\n\r\n" + ex.Message,
                    Details = paths.NodeExe + " \"" + paths.ServerJs + "\"" });
                return;
            }
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            lock (sync)
            {
                process = started;
                Port = port;
                ServerPid = started.Id;
            }
            log.Write("[server] started pid " + started.Id + " on port " + port);

            Stopwatch waited = Stopwatch.StartNew();
            while (!Answers("GET", "api/health", 2000))
            {
                if (started.WaitForExit(250))
                {
                    Ended(started, "The server stopped while it was starting.");
                    return;
                }
                if (waited.ElapsedMilliseconds > ReadyTimeoutMs)
                {
                    log.Write("[server] not ready after " + ReadyTimeoutMs / 1000 + " s");
                    Stop(5000);
                    Fail(new StartupFailure {
                        Title = "License Tracker's server did not start",
                        Message = "The server did not answer within " + ReadyTimeoutMs / 1000 + " seconds, so it was stopped." });
                    return;
                }
            }
            log.Write("[server] ready at " + BaseUrl);
            if (Ready != null) Ready();
            started.WaitForExit();
            Ended(started, "The server stopped unexpectedly.");
        }

        /// Reports a server that ended by itself; one that Stop has taken is not a failure.
        private void Ended(Process ended, string message)
        {
            lock (sync)
            {
                if (process != ended) return;
                process = null;
            }
            // The parameterless wait also lets the last output lines reach server.log.
            ended.WaitForExit();
            int exitCode = ended.ExitCode;
            log.Write("[server] pid " + ended.Id + " exited with code " + exitCode);
            string tail = "";
            try { tail = String.Join("\r\n", File.ReadAllLines(paths.ServerLogFile).Reverse().Take(20).Reverse()); }
            catch (Exception) { }
            Fail(new StartupFailure {
                Title = "License Tracker's server stopped",
                Message = message,
                Details = "Exit code: " + exitCode + "\r\n\r\nLast lines of server.log:\r\n" + tail });
        }

        private void Fail(StartupFailure failure)
        {
            if (Failed != null) Failed(failure);
        }

        /// Asks the server to lock the vault; true when it did.
        public bool Lock()
        {
            bool locked = Answers("POST", "api/lock", 5000);
            log.Write("[server] lock " + (locked ? "done" : "failed"));
            return locked;
        }

        /// Asks the server to shut down, waits up to timeoutMs for it to end, then kills it.
        public void Stop(int timeoutMs)
        {
            Process running;
            lock (sync)
            {
                running = process;
                process = null;
            }
            if (running == null) return;
            log.Write("[server] stopping pid " + running.Id);
            if (!running.HasExited) Answers("POST", "api/shutdown", timeoutMs);
            if (!running.WaitForExit(timeoutMs))
            {
                log.Write("[server] did not stop in time; killing it");
                try { running.Kill(); } catch (Exception ex) { log.Write("[server] kill failed: " + ex.Message); }
            }
            log.Write("[server] stopped");
        }

        /// The first candidate a listener can bind on 127.0.0.1, else one the system hands out.
        private static int PickPort(int portToReuse, int lastFallbackPort)
        {
            foreach (int candidate in new int[] { portToReuse, DefaultPort, lastFallbackPort })
            {
                if (candidate > 0 && Bind(candidate) > 0) return candidate;
            }
            return Bind(0);
        }

        /// Binds and releases a listener; returns the port it got, or 0 when the port is taken.
        private static int Bind(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            catch (SocketException) { return 0; }
            finally { listener.Stop(); }
        }

        /// Sends an empty request to the server; true when it answers 200. Failures are logged, except
        /// for the health checks that are expected to fail while the server starts.
        private bool Answers(string method, string path, int timeoutMs)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                request.Method = method;
                request.Timeout = timeoutMs;
                request.Proxy = null;    // the server is on this machine; a system proxy must not see it
                if (method == "POST") request.ContentLength = 0;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException ex)
            {
                if (method == "POST") log.Write("[server] " + method + " " + path + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
