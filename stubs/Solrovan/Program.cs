// Part of the Solrovan content server stand-in: the content server that SolrovanRestApiService calls, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SolrovanStandIn
{
    public static class Program
    {
        private const string SESSION_ID_HEADER = "DigiW-SessionId";

        public static void Main(string[] args)
        {
            var settings = StandInSettings.Read(args);
            Directory.CreateDirectory(settings.ContentFolder);

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{settings.Port}");
            // Content uploads are as large as the media files that the API passes on.
            builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddProblemDetails();
            builder.Services.AddSingleton(settings);
            builder.Services.AddSingleton<Sessions>();
            builder.Services.AddSingleton<PhonogramStore>();
            builder.Services.AddSingleton<ScheduleSlices>();

            var app = builder.Build();
            // Errors of the framework itself (a bad query value, an exception) also answer with ProblemDetails.
            app.UseExceptionHandler();
            app.UseStatusCodePages();

            var sessions = app.Services.GetRequiredService<Sessions>();
            // Every call except the sign-in and the licence key wants a session that the sign-in handed out.
            app.Use(async (context, next) =>
            {
                var path = context.Request.Path;
                if (!path.StartsWithSegments("/api/Authorization", StringComparison.OrdinalIgnoreCase)
                    && !path.StartsWithSegments("/api/Info", StringComparison.OrdinalIgnoreCase)
                    && !sessions.IsOpen(context.Request.Headers[SESSION_ID_HEADER]))
                {
                    await Results.Problem(statusCode: StatusCodes.Status401Unauthorized, title: "Session is missing or expired").ExecuteAsync(context);
                    return;
                }
                await next(context);
            });

            // Sign-in is a plain stand-in: any login gets a session.
            app.MapPost("/api/Authorization", async (HttpRequest request) =>
            {
                using var body = await JsonDocument.ParseAsync(request.Body);
                var login = Wire.GetString(body.RootElement, "login");
                return Results.Json(new AuthResponse { SessionId = sessions.Open(), UserInfo = new UserInfo { Login = login } });
            });

            // No licence key is installed here, so the licence stays in force.
            app.MapGet("/api/Info/LicenseKey", () =>
                Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: "License key is not available"));

            app.MapPost("/api/Phonogram", (int category_id, HttpRequest request, PhonogramStore store) =>
                store.CreateWithoutContentAsync(category_id, request));
            app.MapPost("/api/Phonograms", (string file_name, int category_id, HttpRequest request, PhonogramStore store) =>
                store.CreateWithContentAsync(file_name, category_id, request));
            app.MapPut("/api/Phonogram/{id:int}", (int id, string file_name, HttpRequest request, PhonogramStore store) =>
                store.UploadContentAsync(id, file_name, request));
            app.MapGet("/api/Download/{id:int}", (int id, PhonogramStore store) =>
                store.DownloadAsync(id));
            app.MapPost("/api/Phonograms/Actions/Category", (HttpRequest request, PhonogramStore store) =>
                store.CategoryActionAsync(request));

            app.MapGet("/api/ScheduleSlices/GetByPlayerId/{id:int}", (int id, HttpRequest request, ScheduleSlices slices) =>
                slices.GetByPlayerAsync(id, request));
            app.MapGet("/api/ScheduleSlices/GetByProfileId/{id:int}", (int id, HttpRequest request, ScheduleSlices slices) =>
                slices.GetByProfileAsync(id, request));

            // Port 0 takes a free port; the line names the one taken.
            app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"listening on 127.0.0.1:{new Uri(app.Urls.First()).Port}"));
            app.Run();
        }
    }

    /// <summary>Port, connection string and content folder: from the arguments, else the environment.</summary>
    public class StandInSettings
    {
        public int Port { get; set; }
        public string ConnectionString { get; set; }
        public string ContentFolder { get; set; }

        public static StandInSettings Read(string[] args)
        {
            string Arg(string name, string env_name)
            {
                var i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env_name);
            }

            return new StandInSettings
            {
                Port = int.Parse(Arg("--port", "SOLROVAN_STANDIN_PORT") ?? "5081"),
                ConnectionString = Arg("--connection", "SOLROVAN_STANDIN_CONNECTION"),
                ContentFolder = Arg("--content", "SOLROVAN_STANDIN_CONTENT")
                    ?? Directory.CreateTempSubdirectory("solrovan-content-").FullName
            };
        }
    }

    /// <summary>
    /// Sessions handed out by the sign-in. The value has the shape that the client parses:
    /// "name=value; expires=date", with no '=' or ';' in the date.
    /// </summary>
    public class Sessions
    {
        private readonly ConcurrentDictionary<string, DateTime> _sessions = new ConcurrentDictionary<string, DateTime>();

        public string Open()
        {
            var value = Guid.NewGuid().ToString("N");
            var expires = DateTime.UtcNow.AddHours(12);
            _sessions[value] = expires;
            return $"DigiW-SessionId={value}; expires={expires:o}";
        }

        public bool IsOpen(string value)
        {
            return !string.IsNullOrEmpty(value) && _sessions.TryGetValue(value, out var expires) && expires > DateTime.UtcNow;
        }
    }

    /// <summary>Reads members of a JSON body whatever their case or underscores: "ph_ids", "phIds" and "PhIds" are one name.</summary>
    public static class Wire
    {
        public static JsonElement? Find(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object) return null;
            var key = Normalize(name);
            foreach (var property in obj.EnumerateObject())
                if (Normalize(property.Name) == key && property.Value.ValueKind != JsonValueKind.Null)
                    return property.Value;
            return null;
        }

        public static string GetString(JsonElement obj, string name) => Find(obj, name)?.ToString();

        public static int? GetInt(JsonElement obj, string name)
        {
            var value = Find(obj, name);
            if (value == null) return null;
            return value.Value.ValueKind == JsonValueKind.Number ? value.Value.GetInt32() : int.Parse(value.Value.GetString());
        }

        public static int[] GetInts(JsonElement obj, string name)
        {
            var value = Find(obj, name);
            return value?.ValueKind == JsonValueKind.Array ? value.Value.EnumerateArray().Select(x => x.GetInt32()).ToArray() : Array.Empty<int>();
        }

        private static string Normalize(string name) => name.Replace("_", "").ToLowerInvariant();
    }
}
