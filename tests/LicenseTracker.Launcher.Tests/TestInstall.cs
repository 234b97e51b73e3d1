using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LicenseTracker.Launcher;
using Xunit;

// The tests share port 5555, the registry and the PATH, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseTracker.Launcher.Tests
{
    /// A throwaway folder for one test's data, settings and logs, with the stand-ins of stubs/ as its
    /// Node.js and server.
    internal sealed class TestInstall : IDisposable
    {
        public static readonly string Stubs = FindStubs();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "license-tracker-test-" + Guid.NewGuid().ToString("N"));

        public LauncherPaths Paths(string serverJs = null)
        {
            string data = Path.Combine(Dir, "data");
            string logs = Path.Combine(data, "logs");
            return new LauncherPaths {
                ExePath = Path.Combine(Dir, "LicenseTracker.exe"), InstallDir = Dir,
                NodeExe = Path.Combine(Stubs, "node", "node.exe"), AppDir = Path.Combine(Stubs, "app"),
                ServerJs = serverJs ?? Path.Combine(Stubs, "app", "dist", "server.js"), Portable = true,
                DataDir = data, LocalDir = data, LogsDir = logs, WindowProfileDir = Path.Combine(data, "window"),
                SettingsFile = Path.Combine(data, "launcher.ini"), RuntimeFile = Path.Combine(data, "runtime.json"),
                LauncherLogFile = Path.Combine(logs, "launcher.log"), ServerLogFile = Path.Combine(logs, "server.log") };
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(waited.ElapsedMilliseconds < 30000, "timed out");
                Thread.Sleep(100);
            }
        }

        /// A whole number from runtime.json, which the launcher writes one name a line.
        public static int Number(string json, string name)
        {
            int start = json.IndexOf("\"" + name + "\": ") + name.Length + 4;
            return Int32.Parse(json.Substring(start, json.IndexOf(',', start) - start));
        }

        /// Waits for the launcher to have written the whole of runtime.json, and reads it.
        public static string ReadRuntime(LauncherPaths paths)
        {
            WaitFor(() => File.Exists(paths.RuntimeFile) && File.ReadAllText(paths.RuntimeFile).EndsWith("}\r\n"));
            return File.ReadAllText(paths.RuntimeFile);
        }

        public static bool Running(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        private static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return Path.Combine(dir, "stubs");
        }
    }
}
