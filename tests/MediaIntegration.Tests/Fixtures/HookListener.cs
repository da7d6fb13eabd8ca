/*
 * Runs a minimal HTTP/1.1 server for web hook tests. The constructor binds to port 0 so the OS
 * picks a free port, builds Url from the bound endpoint, and starts AcceptAsync on the thread
 * pool. AcceptAsync hands each connection to Serve on a task of its own. Serve parses the request,
 * picks the status from FailuresLeft, records a Hook in the shared queue and answers with a
 * closing connection. Received and WaitFor read that queue from test threads, and Dispose stops
 * the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Tests.Fixtures
{
    /// <summary>A web hook subscriber: a plain HTTP/1.1 listener on a free port that records every POST (path, headers,
    /// body) and answers 200, or 500 while FailuresLeft holds a count for the path.</summary>
    public sealed class HookListener : IDisposable
    {
        public class Hook
        {
            public string Path;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body;
            public int Status;
            public DateTime Time;
        }

        private readonly TcpListener _listener;
        private readonly ConcurrentQueue<Hook> _hooks = new ConcurrentQueue<Hook>();

        /// <summary>The number of 500 answers that a path still gets before 200.</summary>
        public ConcurrentDictionary<string, int> FailuresLeft { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>http://address:port/</summary>
        public string Url { get; }

        public HookListener(IPAddress address = null, string host = null)
        {
            _listener = new TcpListener(address ?? IPAddress.Loopback, 0);
            _listener.Start();
            Url = $"http://{host ?? _listener.LocalEndpoint.ToString().Split(':')[0]}:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
            Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                // Any accept failure, including the one that follows Stop, ends the loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                // A request line "POST /start HTTP/1.1" yields Path "start": the second
                // space-separated field without its leading slash.
                var hook = new Hook { Path = reader.ReadLine()?.Split(' ')[1].TrimStart('/'), Time = DateTime.Now };
                // Headers are read up to the empty line that ends them. The dictionary's comparer
                // makes names case-insensitive, and a repeated name keeps its last value.
                for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    hook.Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                // The body length comes from Content-Length; with no such header the body is
                // empty.
                var body = new char[hook.Headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                // Read can return fewer chars than asked, so the loop repeats until the buffer is
                // full.
                for (int read = 0; read < body.Length; read += reader.Read(body, read, body.Length - read)) { }
                hook.Body = new string(body);
                // TryUpdate succeeds only if the count is still the value just read, so two
                // concurrent POSTs cannot consume one failure; the loser gets 200. For example,
                // FailuresLeft["start"] = 2 gives 500, 500, then 200.
                hook.Status = FailuresLeft.TryGetValue(hook.Path, out var left) && left > 0 && FailuresLeft.TryUpdate(hook.Path, left - 1, left) ? 500 : 200;
                _hooks.Enqueue(hook);
                // An empty body with Connection: close lets the client end the exchange at once;
                // the reason phrase is arbitrary.
                var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {hook.Status} X\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
            }
        }

        /// <summary>The POSTs to the path so far.</summary>
        public List<Hook> Received(string path) => _hooks.Where(x => x.Path == path).ToList();

        /// <summary>Waits (up to 30 s) for the count-th POST to the path whose body contains the text.</summary>
        public Hook WaitFor(string path, string body_part, int count = 1)
        {
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                // count picks the n-th matching POST in arrival order; count 2, for example, skips
                // the first match.
                var hook = Received(path).Where(x => x.Body.Contains(body_part)).Skip(count - 1).FirstOrDefault();
                if (hook != null) return hook;
                if (waited.Elapsed > TimeSpan.FromSeconds(30))
                    throw new TimeoutException($"no hook at /{path} with {body_part}; got: " + string.Join(Environment.NewLine, Received(path).Select(x => x.Body)));
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
