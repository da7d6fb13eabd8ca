/*
 * Starts SqlServer.dll through dotnet, with port 0 and the SQL scripts to load as arguments. It
 * waits for the port the child reports on stdout, then builds a connection string to it. Stderr
 * lines go to _errors for Errors and for the startup failure message. SqlServerCollection lets
 * xUnit share one instance across the "SqlServer" collection. Dispose sends SIGTERM where possible
 * and kills the process if it does not exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Xunit;

namespace MediaIntegration.Tests.Fixtures
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServer) once for the tests of the "SqlServer" collection:
    /// pelrodex.sql, then data/sqlserver_standin.sql, on a free port; stops it (SIGTERM) at the end.</summary>
    public class SqlServerFixture : IDisposable
    {
        public int Port { get; }
        public string ConnectionString { get; }

        private readonly Process _process;
        private readonly StringBuilder _errors = new StringBuilder();

        public SqlServerFixture()
        {
            // SourceFile returns this file's compile-time path via CallerFilePath; two directory
            // levels up is the test project.
            string tests_dir = Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()));
            // If that path has no data folder, each ancestor of the output folder is tried as a
            // repository root holding tests/MediaIntegration.Tests. The loop stops at the first
            // one with data or when the path runs out.
            for (string dir = AppContext.BaseDirectory; !Directory.Exists(Path.Combine(tests_dir, "data")) && dir != null; dir = Path.GetDirectoryName(dir))
                tests_dir = Path.Combine(dir, "tests", "MediaIntegration.Tests");  // the source path of a deterministic build
            // The repository root lies two levels above the test project; the Infrastructure
            // schema script is found from there.
            string root = Path.GetFullPath(Path.Combine(tests_dir, "..", ".."));
            string schema = Path.Combine(root, "MediaIntegration.Infrastructure", "sql", "pelrodex.sql");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SqlServer.dll"));
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add("0");
            // The schema is passed only if it exists, and always ahead of the data script, so its
            // tables are created first.
            if (File.Exists(schema)) start.ArgumentList.Add(schema);
            start.ArgumentList.Add(Path.Combine(tests_dir, "data", "sqlserver_standin.sql"));

            var listening = new TaskCompletionSource<int>();
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (s, e) =>
            {
                const string prefix = "listening on 127.0.0.1:";
                // Only the announcement line matters here; other stdout lines are not kept.
                if (e.Data != null && e.Data.StartsWith(prefix)) listening.TrySetResult(int.Parse(e.Data.Substring(prefix.Length)));
            };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_errors) _errors.AppendLine(e.Data); };
            // A child that exits before announcing completes the wait with 0, so the constructor
            // fails at once instead of after 120 s.
            _process.Exited += (s, e) => listening.TrySetResult(0);
            _process.EnableRaisingEvents = true;
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Port = listening.Task.Wait(TimeSpan.FromSeconds(120)) ? listening.Task.Result : -1;
            if (Port <= 0)
            {
                Dispose();
                lock (_errors) throw new InvalidOperationException("the SQL Server stand-in did not start: " + _errors);
            }
            // Built only after a valid port; "Server=host,port" is the SqlClient form for a TCP
            // port.
            ConnectionString = $"Server=127.0.0.1,{Port};Database=pelrodex;User ID=sa;Password=x;Encrypt=False;";
        }

        public SqlConnection Connection() => new SqlConnection(ConnectionString);

        /// <summary>What the stand-in wrote to stderr so far.</summary>
        public string Errors { get { lock (_errors) return _errors.ToString(); } }

        public void Dispose()
        {
            // Nothing else is owned here, so an exited process leaves nothing to do.
            if (_process.HasExited) return;
            if (!OperatingSystem.IsWindows()) kill(_process.Id, 15);  // SIGTERM: the stand-in deletes its database folder
            // On Windows Kill is used at once. Elsewhere it follows only if the process is still
            // running 10 s after SIGTERM.
            if (OperatingSystem.IsWindows() || !_process.WaitForExit(10000)) _process.Kill();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private static string SourceFile([CallerFilePath] string path = "") => path;
    }

    [CollectionDefinition(Name)]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
        public const string Name = "SqlServer";
    }
}
