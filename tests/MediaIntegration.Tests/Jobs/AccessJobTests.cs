/*
 * Tests access control of the running API over HTTP. Send builds a GET with the optional
 * integration_api_key and api_key headers and blocks on the fixture's client, and Status keeps
 * only the response code. The tests check which keys each versioned route admits, along with the
 * SystemInfo and Swagger endpoints. They also check how the program's key cache follows rows
 * changed directly in ApiUsers through the fixture's SQL connection, with Eventually polling until
 * the refreshed cache shows the change. The last test calls ApiVersion.IsSupported directly,
 * without HTTP.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Dapper;
using MediaIntegration.API.Controllers;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Tests.Fixtures;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIntegration.Tests.Jobs
{
    /// <summary>Access control (integration_api_key, version gate, roles), the service endpoints and Swagger, called
    /// over HTTP on the started program (ApiFixture); rows of tests/data/jobs.sql.</summary>
    [Collection(ApiCollection.Name)]
    public class AccessJobTests
    {
        /// <summary>
        /// Sent as the api_key header. The SystemInfo checks expect 200 with this value and 400
        /// with another value such as "wrong".
        /// </summary>
        private const string SETTINGS_API_KEY = "YOUR_SETTINGS_API_KEY";

        /// <summary>
        /// Shared through the xUnit collection, so rows written by one test stay in the database
        /// for the others; the cache tests therefore make users under fresh GUID keys.
        /// </summary>
        private readonly ApiFixture _api;

        public AccessJobTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// For checks that look only at the code; the body is dropped.
        /// </summary>
        private HttpStatusCode Status(string uri, string integration_key, string settings_key = null) => Send(uri, integration_key, settings_key).StatusCode;

        /// <summary>
        /// A null key leaves its header out entirely, which is how the keyless SystemInfo and
        /// Swagger calls are made.
        /// </summary>
        private HttpResponseMessage Send(string uri, string integration_key, string settings_key = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            if (integration_key != null) request.Headers.Add("integration_api_key", integration_key);
            if (settings_key != null) request.Headers.Add("api_key", settings_key);
            // .Result blocks the test thread until the answer arrives; all tests here are
            // synchronous.
            return _api.Client.SendAsync(request).Result;
        }

        [Fact]
        public void Each_controller_admits_the_user_types_of_its_versions()
        {
            // Authorized calls: an answer other than 401/403 (a 400 of the model check comes after the roles).
            var admitted = new[]
            {
                ("api/v1/mp/MediaItems", "key-jalvolin"),                     // the 1.0 list, narrowed to MelveNor and JalvoLin
                ("api/v1.1/mp/MediaItems", "key-melvenor"),
                ("api/v1.1/mp/MediaPlans", "key-jalvolin"),
                ("api/v1/mp/PlayHistory?from=2020-01-01&to=2030-01-01", "key-melvenor"),
                ("api/v1.1-mb/mp/Schedules?network_id=1", "key-mediabox"),
                ("api/v1.1-mb/mp/MediaItems", "key-mediabox"),
                ("api/v1.1-mb/rp/Players", "key-mediabox"),
                ("api/v1.1-mb/rp/PlayerProfiles", "key-mediabox"),
                ("api/v1.1-mb/rp/PlayerMediaPlans", "key-mediabox"),
                ("api/v1.1-mb/rp/PlayHistory/1?start_date=2024-05-01&end_date=2024-06-01", "key-mediabox"),
            };
            foreach (var (uri, key) in admitted)
            {
                var response = Send(uri, key);
                // The message carries the key, the uri, the code and the body, so a failure shows
                // which route refused and why.
                Assert.True(response.StatusCode == HttpStatusCode.OK, $"{key} {uri}: {response.StatusCode} {response.Content.ReadAsStringAsync().Result}");
            }

            // The action's own role (MediaBox) is passed; the handler then checks the ids it was given.
            var usage = Send("api/v1.1-mb/mp/MediaItems/GetMediaPlanUsageStat", "key-mediabox");
            // A 400 and not 401/403 shows the roles let the call through; the validator then
            // refuses the missing ids, naming the property 'Media Item Ids'.
            Assert.Equal(HttpStatusCode.BadRequest, usage.StatusCode);
            Assert.Contains("'Media Item Ids' must not be empty.", usage.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Keys_of_no_type_and_of_another_version_and_a_settings_header_are_refused()
        {
            // None matches no version.
            foreach (var version in new[] { "v1", "v1.1", "v1.1-mb" })
                Assert.Equal(HttpStatusCode.Unauthorized, Status($"api/{version}/mp/Networks", "key-none"));
            // The version gate comes before the roles: rp is MediaBox's, mp 1.0/1.1 is not.
            Assert.Equal(HttpStatusCode.Unauthorized, Status("api/v1.1-mb/rp/Players", "key-jalvolin"));
            // The reverse direction: a MediaBox key on a 1.1 route is refused as well.
            Assert.Equal(HttpStatusCode.Unauthorized, Status("api/v1.1/mp/MediaItems", "key-mediabox"));
            // A call with the api_key header is left to the settings endpoints: a versioned route is then not authorized.
            Assert.Equal(HttpStatusCode.Unauthorized, Status("api/v1/mp/Networks", "key-melvenor", SETTINGS_API_KEY));
            // A version that does not serve the controller: the route is refused before the key matters.
            var unsupported = Send("api/v1.1-mb/mp/MediaPlans", "key-mediabox");
            // v1.1-mb does not serve MediaPlans, so even a valid MediaBox key gets 400 with
            // UnsupportedApiVersion rather than 401.
            Assert.Equal(HttpStatusCode.BadRequest, unsupported.StatusCode);
            Assert.Contains("UnsupportedApiVersion", unsupported.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SystemInfo_answers_the_version_the_debug_logs_and_the_content_server_check()
        {
            // Version is answered with no header at all.
            var version = Send("api/SystemInfo/Version", null);
            Assert.Equal(HttpStatusCode.OK, version.StatusCode);
            Assert.Contains("AssemblyVersion = 1.0.0.0", version.Content.ReadAsStringAsync().Result);

            // DebugLogs needs the settings key and answers the in-memory log as a JSON array of
            // entries with loggerName and formattedMessage.
            var logs = Send("api/SystemInfo/DebugLogs", null, SETTINGS_API_KEY);
            Assert.Equal(HttpStatusCode.OK, logs.StatusCode);
            var entries = JArray.Parse(logs.Content.ReadAsStringAsync().Result);
            Assert.Contains(entries, x => (string)x["loggerName"] == "MediaIntegration.API.Program" && (string)x["formattedMessage"] == "init main");
            // The MemoryLogger target leaves out the HTTP client's loggers.
            Assert.DoesNotContain(entries, x => ((string)x["loggerName"]).StartsWith("System.Net.Http.HttpClient"));

            // The licence call is refused by the content server, so the check says false.
            var solrovan = Send("api/SystemInfo/Solrovan", null, SETTINGS_API_KEY);
            Assert.Equal(HttpStatusCode.OK, solrovan.StatusCode);
            Assert.Equal("false", solrovan.Content.ReadAsStringAsync().Result);

            // A wrong settings key, and an integration key with no settings key, both give 400
            // here, not 401.
            Assert.Equal(HttpStatusCode.BadRequest, Status("api/SystemInfo/DebugLogs", null, "wrong"));
            Assert.Equal(HttpStatusCode.BadRequest, Status("api/SystemInfo/DebugLogs", "key-melvenor"));
            Assert.Equal(HttpStatusCode.BadRequest, Status("api/SystemInfo/Solrovan", null, "wrong"));
        }

        [Fact]
        public void Swagger_serves_a_document_per_version_with_the_event_types_and_the_key_header()
        {
            // Each tuple is a Swagger group, the title its document must carry and one path that
            // must appear in it.
            foreach (var (group, title, path) in new[]
            {
                ("v1", "Media Integration", "/api/v1/mp/MediaPlans"),
                ("v1.1", "Media Integration", "/api/v1.1/mp/MediaItems/CreateWithContent"),
                ("v1.1-mb", "MediaBox Integration", "/api/v1.1-mb/rp/Players"),
            })
            {
                var response = Send($"swagger/{group}/swagger.json", null);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var document = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                Assert.Equal(title, (string)document["info"]["title"]);
                Assert.NotNull(document["paths"][path]);
                // The same seven notification schemas must be in each of the three documents.
                var schemas = (JObject)document["components"]["schemas"];
                foreach (var type in new[] { "NotificationEvent", "BlocksChangedEventParams", "BlockFreeTimeInfo", "ScheduleFreeTimeInfo",
                             "MediaItemsChangedEventParams", "MediaPlansChangedEventParams", "PlayersChangedEventParams" })
                    Assert.NotNull(schemas[type]);
                // Flattens every path to the properties under it, and each one must declare
                // integration_api_key as a required header parameter.
                var operations = ((JObject)document["paths"]).Properties().SelectMany(p => ((JObject)p.Value).Properties()).ToList();
                Assert.All(operations, o => Assert.Contains(o.Value["parameters"],
                    p => (string)p["name"] == "integration_api_key" && (string)p["in"] == "header" && (bool)p["required"]));
            }
            // The service controllers stay out of the documents; an unknown group has none.
            Assert.DoesNotContain("SystemInfo", Send("swagger/v1/swagger.json", null).Content.ReadAsStringAsync().Result);
            // A group name with no document answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Status("swagger/v2/swagger.json", null));

            // The UI page embeds the document URLs as JSON, and all three groups must be listed.
            var ui = Send("swagger/index.html", null);
            Assert.Equal(HttpStatusCode.OK, ui.StatusCode);
            foreach (var group in new[] { "v1", "v1.1", "v1.1-mb" })
                Assert.Contains($"\"url\":\"/swagger/{group}/swagger.json\"", ui.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void A_cached_key_follows_its_row_after_the_cache_refresh()
        {
            // The GUID keeps the key unique in the shared database; new_key is the value the row
            // is renamed to later.
            string key = "access-" + Guid.NewGuid().ToString("N"), new_key = key + "-new";
            using (var connection = _api.Sql.Connection())
                connection.Execute("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId, networkId) VALUES (@name, 1, @key, 1, 1)",
                    new { name = "access cache", key });
            // Type 1 is let in on v1 and refused on v1.1-mb; these calls also put the key in the
            // cache.
            Assert.Equal(HttpStatusCode.OK, Status("api/v1/mp/Networks", key));
            Assert.Equal(HttpStatusCode.Unauthorized, Status("api/v1.1-mb/mp/Networks", key));

            // The key is found in the cache, so only the tick's refresh can bring the new type.
            using (var connection = _api.Sql.Connection())
                connection.Execute("UPDATE ApiUsers SET type = 3 WHERE apiKey = @key", new { key });
            // Polled, because the cached entry keeps the old type until the refresh runs; the
            // program's output is the failure message.
            Assert.True(Eventually(() => Status("api/v1.1-mb/mp/Networks", key) == HttpStatusCode.OK), _api.Output);
            // After the refresh, type 3 has lost v1: the type is replaced, not added.
            Assert.Equal(HttpStatusCode.Unauthorized, Status("api/v1/mp/Networks", key));

            using (var connection = _api.Sql.Connection())
                connection.Execute("UPDATE ApiUsers SET apiKey = @new_key WHERE apiKey = @key", new { key, new_key });
            // After the rename, the old key must stop authenticating and the new one must be
            // found.
            Assert.True(Eventually(() => Status("api/v1.1-mb/mp/Networks", key) == HttpStatusCode.Unauthorized), _api.Output);
            Assert.Equal(HttpStatusCode.OK, Status("api/v1.1-mb/mp/Networks", new_key));
        }

        /// <summary>An API user of its own (MelveNor, network 1, no grants), under covenantee 1 or none.</summary>
        private (int id, string key) NewUser(int? covenantee_id = 1)
        {
            // The key doubles as the user's name. SCOPE_IDENTITY returns the id inserted by this
            // batch, and it is cast to int for QuerySingle<int>.
            string key = "access-" + Guid.NewGuid().ToString("N");
            using var connection = _api.Sql.Connection();
            int id = connection.QuerySingle<int>("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId, networkId) VALUES (@key, 1, @key, @covenantee_id, 1); " +
                "SELECT CAST(SCOPE_IDENTITY() AS int)", new { key, covenantee_id });
            return (id, key);
        }

        [Fact]
        public void A_key_whose_user_is_flagged_deleted_stops_authenticating_after_the_cache_refresh()
        {
            var (id, key) = NewUser();
            // This first call caches the user before the deleted flag is set, so only the refresh
            // can take it out.
            Assert.Equal(HttpStatusCode.OK, Status("api/v1/mp/Networks", key));
            using (var connection = _api.Sql.Connection())
                connection.Execute("UPDATE ApiUsers SET deleted = 1 WHERE id = @id", new { id });
            Assert.True(Eventually(() => Status("api/v1/mp/Networks", key) == HttpStatusCode.Unauthorized), _api.Output);
        }

        [Fact]
        public void A_user_without_a_covenantee_gets_its_network()
        {
            var (_, key) = NewUser(covenantee_id: null);
            var response = Send("api/v1/mp/Networks", key);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // With no covenantee, the Networks list holds just the user's own network 1.
            Assert.Equal(1, (int)JArray.Parse(response.Content.ReadAsStringAsync().Result).Single()["id"]);
        }

        [Fact]
        public void A_first_schedule_granted_to_a_cached_user_reaches_it_after_the_cache_refresh()
        {
            var (id, key) = NewUser();
            // A local function, so each poll reads the list again over HTTP.
            int[] Schedules() => JArray.Parse(Send("api/v1/mp/Schedules?network_id=1", key).Content.ReadAsStringAsync().Result).Select(x => (int)x["id"]).ToArray();
            // A new user has no grants, so the list starts empty.
            Assert.Empty(Schedules());
            using (var connection = _api.Sql.Connection())
                connection.Execute("INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (@id, 1, 1)", new { id });
            Assert.True(Eventually(() => Schedules().Length == 1), _api.Output);
        }

        /// <summary>
        /// Polls the condition every 200 ms for up to 20 s and returns true at the first success,
        /// or false once the time is spent. The condition runs at least once, and a first-try
        /// success costs no wait, because the sleep comes only after a failed check.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(200))
                if (condition()) return true;
            return false;
        }

        [Fact]
        public void IsSupported_admits_MelveNor_and_JalvoLin_to_1_0_and_1_1_and_MediaBox_to_1_1_mb_only()
        {
            var v1_0 = new ApiVersion(1, 0);
            var v1_1 = new ApiVersion(1, 1);
            var v1_1_mb = new ApiVersion(1, 1, "mb");
            // MelveNor and JalvoLin must get the same answers from each version.
            foreach (var type in new[] { ApiUserType.MelveNor, ApiUserType.JalvoLin })
            {
                Assert.True(v1_0.IsSupported(type));
                Assert.True(v1_1.IsSupported(type));
                Assert.False(v1_1_mb.IsSupported(type));
            }
            Assert.False(v1_0.IsSupported(ApiUserType.MediaBox));
            Assert.False(v1_1.IsSupported(ApiUserType.MediaBox));
            Assert.True(v1_1_mb.IsSupported(ApiUserType.MediaBox));
            // None is refused by every version, including a 2.0 one.
            Assert.All(new[] { v1_0, v1_1, v1_1_mb, new ApiVersion(2, 0) }, v => Assert.False(v.IsSupported(ApiUserType.None)));

            // Calling IsSupported on a null ApiVersion gives ArgumentNullException and not
            // NullReferenceException, so it is an extension method that checks its argument.
            Assert.Throws<ArgumentNullException>(() => ((ApiVersion)null).IsSupported(ApiUserType.MelveNor));
            // A type cast from 4 must throw ArgumentOutOfRangeException rather than return false.
            Assert.Throws<ArgumentOutOfRangeException>(() => v1_0.IsSupported((ApiUserType)4));
        }
    }
}
