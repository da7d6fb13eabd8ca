/*
 * Runs Solrovan.dll through dotnet as a child process, after first creating its own
 * SqlServerFixture and a temp content folder. Port 0 lets the child pick a port, which it reports
 * on stdout. The stdout handler completes a TaskCompletionSource with that port, and the Exited
 * event completes it with 0 if the process dies first. All output lines are kept for Output and
 * for the startup error. Dispose ends the process, the database fixture and the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace MediaIntegration.Tests.Fixtures
{
    /// <summary>Starts the Solrovan content server stand-in (stubs/Solrovan) on a free port, against a SQL Server
    /// stand-in of its own, with a new content folder; stops both at the end.</summary>
    public class SolrovanFixture : IDisposable
    {
        public SqlServerFixture Sql { get; }
        public int Port { get; }
        public string BaseAddress => $"http://127.0.0.1:{Port}/";
        public string ContentFolder { get; }

        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public SolrovanFixture()
        {
            Sql = new SqlServerFixture();
            ContentFolder = Directory.CreateTempSubdirectory("solrovan-tests-").FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Solrovan.dll"), "--port", "0", "--connection", Sql.ConnectionString, "--content", ContentFolder })
                start.ArgumentList.Add(arg);

            var listening = new TaskCompletionSource<int>();
            // EnableRaisingEvents is set before Start so that Exited can unblock the wait when the
            // child quits before announcing a port.
            _process = new Process { StartInfo = start, EnableRaisingEvents = true };
            _process.OutputDataReceived += (s, e) =>
            {
                const string prefix = "listening on 127.0.0.1:";
                if (e.Data == null) return;
                lock (_output) _output.AppendLine(e.Data);
                // TrySetResult keeps only the first announcement.
                if (e.Data.StartsWith(prefix)) listening.TrySetResult(int.Parse(e.Data.Substring(prefix.Length)));
            };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.Exited += (s, e) => listening.TrySetResult(0);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // A 120 s timeout or an early exit both leave Port at or below zero. That case tears
            // down what was started and throws with everything written so far.
            Port = listening.Task.Wait(TimeSpan.FromSeconds(120)) ? listening.Task.Result : -1;
            if (Port <= 0)
            {
                Dispose();
                lock (_output) throw new InvalidOperationException("the Solrovan stand-in did not start: " + _output);
            }
        }

        /// <summary>What the stand-in wrote so far.</summary>
        public string Output { get { lock (_output) return _output.ToString(); } }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Elsewhere than Windows, SIGTERM gives the child up to 10 s to exit on its own.
                // On Windows, or if it still runs after that, Kill ends it.
                if (!OperatingSystem.IsWindows()) kill(_process.Id, 15);
                if (OperatingSystem.IsWindows() || !_process.WaitForExit(10000)) _process.Kill();
            }
            // These run even when the process had already exited.
            Sql.Dispose();
            Directory.Delete(ContentFolder, true);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}
