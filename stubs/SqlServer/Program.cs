// Stands in for SQL Server: a small TDS server on 127.0.0.1 for Microsoft.Data.SqlClient (Encrypt=False) that runs each statement on SQLite.
// Usage: SqlServer [--port N] schema.sql [more.sql ...]  (port default: $SQLSERVER_STANDIN_PORT or 14330; 0 picks a free one)
// Each .sql file is split on lines that are just GO and run batch by batch; then it prints "listening on 127.0.0.1:N".
// The database lives in a new temporary folder that is deleted on exit (SIGINT/SIGTERM).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        public static int Main(string[] args)
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT"), out int env_port) ? env_port : 14330;
            var files = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else files.Add(args[i]);
            }

            string folder = Path.Combine(Path.GetTempPath(), "sqlstandin-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(folder);
            var stop = new ManualResetEventSlim();
            using var on_int = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
            using var on_term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            ISqlEngine engine = null;
            try
            {
                engine = new SqlEngine(folder);
                foreach (string file in files)
                {
                    if (!RunFile(engine, file)) return 1;
                }
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start(100);
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(() =>
                {
                    try
                    {
                        while (true) new TdsConnection(listener.AcceptTcpClient(), engine).Start();
                    }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                    {
                        // stopped
                    }
                }) { IsBackground = true, Name = "tds-accept" }.Start();
                Console.WriteLine($"listening on 127.0.0.1:{port}");
                Console.Out.Flush();
                stop.Wait();
                listener.Stop();
                return 0;
            }
            finally
            {
                try { (engine as IDisposable)?.Dispose(); } catch (Exception ex) { Console.Error.WriteLine("sql stand-in: " + ex.Message); }
                try { Directory.Delete(folder, true); } catch (Exception ex) { Console.Error.WriteLine("sql stand-in: " + ex.Message); }
            }
        }

        /// <summary>Runs one .sql file, batch by batch (batches end at lines that are just GO).</summary>
        private static bool RunFile(ISqlEngine engine, string file)
        {
            using var session = engine.OpenSession();
            var batch = new StringBuilder();
            int batch_line = 1, line_no = 0;
            foreach (string line in File.ReadLines(file).Append("GO"))
            {
                line_no++;
                if (!line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) { batch.AppendLine(line); continue; }
                if (batch.ToString().Trim().Length > 0)
                {
                    try
                    {
                        session.Execute(batch.ToString(), new List<SqlParam>());
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"sql stand-in: {file}, batch at line {batch_line}: {ex.Message}");
                        return false;
                    }
                }
                batch.Clear();
                batch_line = line_no + 1;
            }
            return true;
        }
    }
}
