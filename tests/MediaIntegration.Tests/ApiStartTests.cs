/*
 * Runs the program through the shared ApiFixture and checks it over HTTP. api/Test must answer 200
 * with its banner. Networks must answer 200 for a key whose user type the API version admits. A
 * missing key, an unknown key, or a key used on a version its user type is not admitted to must
 * each get 401.
 */
using System.Net;
using MediaIntegration.Tests.Fixtures;
using Xunit;

namespace MediaIntegration.Tests
{
    /// <summary>The program started as Program.cs starts it (ApiFixture), called over HTTP with keys of tests/data/jobs.sql.</summary>
    [Collection(ApiCollection.Name)]
    public class ApiStartTests
    {
        private readonly ApiFixture _api;

        /// <summary>
        /// xUnit passes in the fixture of the collection named by the attribute, so these tests
        /// share one started program.
        /// </summary>
        public ApiStartTests(ApiFixture api) { _api = api; }

        [Fact]
        public void The_started_program_answers_api_Test_and_a_call_with_a_key_of_its_rows()
        {
            var test = _api.Client.GetAsync("api/Test").Result;
            Assert.Equal(HttpStatusCode.OK, test.StatusCode);
            Assert.StartsWith("MediaIntegration.API is running", test.Content.ReadAsStringAsync().Result);

            var networks = _api.Get("api/v1/mp/Networks", "key-melvenor");
            // The body is the assert message, so a failing status shows what the server answered.
            Assert.True(networks.StatusCode == HttpStatusCode.OK, networks.Content.ReadAsStringAsync().Result);
            Assert.Contains("\"name\":\"Radio One\"", networks.Content.ReadAsStringAsync().Result);

            // The other key's user type is admitted only on the 1.1-mb route, so the same path
            // succeeds there.
            Assert.Equal(HttpStatusCode.OK, _api.Get("api/v1.1-mb/mp/Networks", "key-mediabox").StatusCode);
        }

        [Fact]
        public void A_wrong_key_and_a_user_type_that_the_version_does_not_admit_are_refused()
        {
            // No key is sent at all, unlike the next call, which sends an unknown one.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Client.GetAsync("api/v1/mp/Networks").Result.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("api/v1/mp/Networks", "no-such-key").StatusCode);
            // MediaBox users are admitted to 1.1-mb only, MelveNor users to 1.0 and 1.1 only.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("api/v1/mp/Networks", "key-mediabox").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Get("api/v1.1-mb/mp/Networks", "key-melvenor").StatusCode);
        }
    }
}
