using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dapper;
using MediaIntegration.API;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.UseCases.Notifications;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace MediaIntegration.Tests.Fixtures
{
    /// <summary>Starts the program as Program.cs joins it: the stand-ins (SolrovanFixture, with its SQL Server stand-in)
    /// with the rows of tests/data/jobs.sql, then MediaIntegration.API.dll (built beside the tests, with its
    /// appsettings.json and nlog.config) on a free port, the stand-ins' addresses in the environment
    /// (ConnectionStrings__Pelrodex, SolrovanRestApiServiceOptions__BaseAddress). Stops them all at the end.</summary>
    public class ApiFixture : IDisposable
    {
        public SolrovanFixture Solrovan { get; }
        public SqlServerFixture Sql => Solrovan.Sql;
        public HttpClient Client { get; }
        /// <summary>The web hook subscriber of the tests; the user key-hooks-start of jobs.sql has its hook here (path
        /// "start") from before the program starts.</summary>
        public HookListener Hooks { get; } = new HookListener();

        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public ApiFixture()
        {
            Solrovan = new SolrovanFixture();
            // The rows go in before the program starts, as a run brings them; batches end at lines that are just GO.
            string jobs_sql = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()))), "data", "jobs.sql");
            using (var connection = Sql.Connection())
            {
                foreach (var batch in Regex.Split(File.ReadAllText(jobs_sql), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0) connection.Execute(batch);
                connection.Execute("INSERT INTO ApiUserHooks (apiUserId, url) SELECT id, @url FROM ApiUsers WHERE apiKey = 'key-hooks-start'", new { url = Hooks.Url + "start" });
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MediaIntegration.API.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add($"http://127.0.0.1:{port}");
            start.Environment["ConnectionStrings__Pelrodex"] = Sql.ConnectionString;
            start.Environment["SolrovanRestApiServiceOptions__BaseAddress"] = Solrovan.BaseAddress;
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            // The program listens only after the database check and the startup notification, so api/Test answers
            // once the start is through.
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(250))
            {
                try
                {
                    if (Client.GetAsync("api/Test").Result.StatusCode == HttpStatusCode.OK) break;
                }
                catch (AggregateException) { }
                if (_process.HasExited || waited.Elapsed > TimeSpan.FromSeconds(120))
                {
                    Dispose();
                    throw new InvalidOperationException("the API did not start: " + Output);
                }
            }
        }

        /// <summary>What the API wrote to the console so far.</summary>
        public string Output { get { lock (_output) return _output.ToString(); } }

        private IHost _host;
        private readonly object _hostLock = new object();

        /// <summary>The services of the program built in this process as Program.cs builds it (Startup, then Prepare: the
        /// database check and the startup notification, which starts the DbCheckerBrain tick), against the same stand-ins;
        /// for the handlers that have no route (IMediator in a scope). Built on first use. Its web hook sender posts
        /// nothing, so deliveries stay the started API's alone; it keeps what it is handed (NoWebHooks.Posted).</summary>
        public IServiceProvider Services
        {
            get
            {
                lock (_hostLock)
                    _host ??= Host.CreateDefaultBuilder()
                        .UseContentRoot(AppContext.BaseDirectory)
                        .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
                        {
                            ["ConnectionStrings:Pelrodex"] = Sql.ConnectionString,
                            ["SolrovanRestApiServiceOptions:BaseAddress"] = Solrovan.BaseAddress,
                        }))
                        .ConfigureWebHostDefaults(web_builder => web_builder.UseStartup<Startup>())
                        .ConfigureLogging(logging => logging.ClearProviders())
                        .ConfigureServices(services => services.AddSingleton<IWebHookSender, NoWebHooks>())
                        .Build().Prepare().Result;
                return _host.Services;
            }
        }

        /// <summary>Keeps what it is handed (Posted) and posts nothing.</summary>
        public class NoWebHooks : IWebHookSender
        {
            public System.Collections.Concurrent.ConcurrentQueue<WebHookNotification> Posted { get; } = new System.Collections.Concurrent.ConcurrentQueue<WebHookNotification>();
            public void Post(WebHookNotification notification) => Posted.Enqueue(notification);
        }

        public HttpResponseMessage Get(string uri, string api_key) => Send(HttpMethod.Get, uri, api_key);

        /// <summary>A call with the integration key; a body that is no HttpContent goes as JSON.</summary>
        public HttpResponseMessage Send(HttpMethod method, string uri, string api_key, object body = null)
        {
            var request = new HttpRequestMessage(method, uri);
            request.Headers.Add("integration_api_key", api_key);
            if (body != null)
                request.Content = body as HttpContent ?? new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Client.SendAsync(request).Result;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                if (!OperatingSystem.IsWindows()) kill(_process.Id, 15);  // SIGTERM: the host stops as on Ctrl+C
                if (OperatingSystem.IsWindows() || !_process.WaitForExit(10000)) _process.Kill();
            }
            Client?.Dispose();
            _host?.Dispose();
            Hooks.Dispose();
            Solrovan.Dispose();
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        private static string SourceFile([CallerFilePath] string path = "") => path;
    }

    [CollectionDefinition(Name)]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
        public const string Name = "Api";
    }
}
