/*
 * Integration tests that drive the running program through its HTTP API and its database, then
 * check which web-hook bodies the fixture's listener has collected for each user. Each test builds
 * a user of its own with NewUser, makes a change with Send or with raw SQL through Execute and
 * Insert, and waits for a fragment of the expected body with WaitFor, or with Repeat when the
 * first change may not be noticed yet. The listener and database are shared by the whole
 * collection, so assertions filter deliveries by the user's random Key, or by the fixture's start
 * path. A few tests call program services from ApiFixture.Services directly: the mediator, the
 * reserve reset and the telemetry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using CommonUtils.Exceptions;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.UseCases.Hooks;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Infrastructure.Services;
using MediaIntegration.Infrastructure.Services.Brains;
using MediaIntegration.Tests.Fixtures;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIntegration.Tests.Jobs
{
    /// <summary>Web hooks on the started program (ApiFixture): WebHookSender's deliveries to the fixture's HookListener,
    /// ServiceRestarted at the start, the test hook, and the events of the DbCheckerBrain tick, each from a change to
    /// rows of the test's own user (through the API where a job makes the change, else in the database). The handlers
    /// with no route, the reserve reset and the telemetry run through the program's services (ApiFixture.Services).</summary>
    [Collection(ApiCollection.Name)]
    public class WebHookJobTests
    {
        /// <summary>
        /// The exact body of a ConfigChanged event without params. Tests count deliveries whose
        /// body equals this whole string, so an event that carried params would not be counted.
        /// </summary>
        private const string CONFIG_CHANGED = "{\"type\":\"ConfigChanged\",\"params\":null}";

        private readonly ApiFixture _api;
        /// <summary>
        /// Read through the fixture on each use. The listener is shared by every test in the
        /// collection, which is why each user gets its own path.
        /// </summary>
        private HookListener Hooks => _api.Hooks;

        /// <summary>
        /// xUnit passes in the collection's single fixture, so all tests here share one running
        /// program and one database.
        /// </summary>
        public WebHookJobTests(ApiFixture api) { _api = api; }

        /// <summary>A user of its own, with a covenantee and a media category (Commercials) of its own, granted a
        /// schedule on tariff scale 1, and a hook to the listener at the path that is its key.</summary>
        private class User
        {
            /// <summary>
            /// The ApiUsers row id, filled in by NewUser once that row exists. The other inserts
            /// pass it as a query parameter.
            /// </summary>
            public int Id { get; set; }
            public int CategoryId { get; set; }
            /// <summary>
            /// A new GUID per user, with a prefix. The same string is the login, the covenantee
            /// name, the category name, the API key and the listener path, so one value ties the
            /// user's rows and deliveries together and repeated runs never collide.
            /// </summary>
            public string Key { get; } = "h15-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Rows are inserted in dependency order: the login, then the covenantee that points to it,
        /// the category, the ApiUsers row that points to both, an optional hook, and then the
        /// category and schedule grants. The configJson sets daysLimit 365 and reserveIntervalLimit
        /// 24 and takes allowedBlocks from the argument. For example, NewUser(2, allowed_blocks:
        /// "OnlyExplicitly") stores "allowedBlocks":"OnlyExplicitly".
        /// </summary>
        private User NewUser(int type, bool with_hook = true, string hook_config = null, string allowed_blocks = "AllMedia",
            int network_id = 1, int schedule_id = 1)
        {
            var user = new User();
            // Dapper reads @Key from the User object's Key property. The returned identity is the
            // new USERS id.
            int users_id = Insert("INSERT INTO USERS (Login, password) VALUES (@Key, 'pw')", user);
            int covenantee_id = Insert("INSERT INTO mp_covenantees (users_id, name) VALUES (@users_id, @name)", new { users_id, name = user.Key });
            user.CategoryId = Insert("INSERT INTO ATTRIB_VALS (attr_id, Name, Type) VALUES (1, @Key, 1)", user);
            // The apiKey column gets the same Key that Send hands to the fixture with each
            // request.
            user.Id = Insert("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId, networkId, phCategoryId, configJson) " +
                "VALUES (@key, @type, @key, @covenantee_id, @network_id, @category, @config)", new
                {
                    key = user.Key, type, covenantee_id, network_id, category = user.CategoryId,
                    config = "{\"apiConfig\":{\"daysLimit\":365,\"reserveIntervalLimit\":24},\"allowedBlocks\":\"" + allowed_blocks + "\"}"
                });
            // With with_hook false, no ApiUserHooks row is written, so the user exists but has
            // nowhere to be posted to.
            if (with_hook) AddHook(user, hook_config);
            Execute("INSERT INTO ApiUser_AttribVals (apiUserId, attribValsId) VALUES (@Id, @CategoryId)", user);
            Execute("INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (@id, @schedule_id, 1)", new { user.Id, schedule_id });
            return user;
        }

        private void AddHook(User user, string config = null)
        {
            // The URL is the listener's base plus the user's key, so the listener can file each
            // delivery under that key. A null config is stored as NULL.
            Execute("INSERT INTO ApiUserHooks (apiUserId, url, configJson) VALUES (@id, @url, @config)", new { user.Id, url = Hooks.Url + user.Key, config });
        }

        /// <summary>
        /// Opens and disposes a connection for each statement. Returns the count of rows affected.
        /// </summary>
        private int Execute(string sql, object values = null)
        {
            using var c = _api.Sql.Connection();
            return c.Execute(sql, values);
        }

        /// <summary>The id of the row that the INSERT added.</summary>
        private int Insert(string sql, object values)
        {
            using var c = _api.Sql.Connection();
            // SCOPE_IDENTITY runs in the same batch, so it returns the identity made by this
            // INSERT and not one from a trigger or another session. The CAST is needed because
            // SCOPE_IDENTITY returns a numeric type. QuerySingle throws unless exactly one row
            // comes back.
            return c.QuerySingle<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", values);
        }

        /// <summary>
        /// A null json sends no body at all; any other value is sent as UTF-8 application/json.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string uri, User user, string json = null) =>
            _api.Send(method, uri, user.Key, json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"));

        /// <summary>The id that a create answered with (201).</summary>
        private int Created(HttpResponseMessage response)
        {
            // Blocks on the async read. The body is also the assertion message, so a failed create
            // shows the server's answer.
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.Created, body);
            // For example, a body of {"id":42} returns 42.
            return JObject.Parse(body).Value<int>("id");
        }

        /// <summary>
        /// Hands the key, fragment and count on to the listener and returns the Body of the
        /// delivery it gives back. The count is used where the same body arrives more than once, as
        /// with seen + n in the ConfigChanged test.
        /// </summary>
        private string WaitFor(User user, string body_part, int count = 1) => Hooks.WaitFor(user.Key, body_part, count).Body;

        /// <summary>Makes the change again (up to 30 s) until the user's hook has received the text: for a first change that
        /// the tick may not compare yet (a new user, a new network of the grid).</summary>
        private void Repeat(Action<int> change, User user, string body_part)
        {
            // The condition is checked before the first change, so nothing is changed if the text
            // has already arrived. Each round makes one change and then polls every 100 ms for up
            // to 2 s. Fifteen rounds give the 30 s limit.
            for (int i = 0; !Hooks.Received(user.Key).Any(x => x.Body.Contains(body_part)); i++)
            {
                // The sixteenth round (i = 15) fails the test and names the missing text and path.
                Assert.True(i < 15, $"no {body_part} at /{user.Key}");
                // The round number goes to the change, so callers can write a different value each
                // round (daysLimit 300 + i, or a later last_changed_dt) and every round is a real
                // change.
                change(i);
                for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(2) && !Hooks.Received(user.Key).Any(x => x.Body.Contains(body_part));)
                    Thread.Sleep(100);
            }
        }

        [Fact]
        public void ServiceRestarted_reached_the_user_that_had_a_hook_when_the_program_started()
        {
            // The fixture gave key-hooks-start its hook before the start; nothing else happens to that user.
            Assert.Equal("{\"type\":\"ServiceRestarted\",\"params\":null}", Hooks.WaitFor("start", "ServiceRestarted").Body);
            // Every delivery to that path must be a ServiceRestarted. WaitFor above ensures the
            // list is not empty.
            Assert.All(Hooks.Received("start"), x => Assert.Contains("ServiceRestarted", x.Body));
        }

        [Fact]
        public void Test_hook_posts_the_event_with_the_callback_headers_after_the_ServiceRestarted_that_opens_a_users_queue()
        {
            // The hook's config carries a callbackHeaders object, whose entries are expected back
            // as request headers.
            var user = NewUser(1, hook_config: "{\"callbackHeaders\":{\"X-Partner-Token\":\"secret-1\"}}");

            // The note holds the user's key, so the body can only belong to this test.
            var response = Send(HttpMethod.Post, "api/v1.0/mp/tests/Hooks", user, "{\"type\":\"MediaItemsChanged\",\"params\":{\"note\":\"" + user.Key + "\"}}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);

            // Waits on "note" so the ServiceRestarted that arrives first is skipped.
            var hook = Hooks.WaitFor(user.Key, "note");
            // An exact string comparison, so the sender must pass type and params through without
            // reordering or reformatting.
            Assert.Equal("{\"type\":\"MediaItemsChanged\",\"params\":{\"note\":\"" + user.Key + "\"}}", hook.Body);
            Assert.Equal("secret-1", hook.Headers["X-Partner-Token"]);
            Assert.Equal("application/json", hook.Headers["Accept"]);
            // StartsWith allows a charset parameter after the media type.
            Assert.StartsWith("application/json", hook.Headers["Content-Type"]);
            // WebHookSender opens a user's queue with a ServiceRestarted.
            Assert.Contains("ServiceRestarted", Hooks.Received(user.Key)[0].Body);

            // An event type that does not exist is refused by the model check.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Post, "api/v1.0/mp/tests/Hooks", user, "{\"type\":\"Nonsense\"}").StatusCode);
        }

        [Fact]
        public void A_user_without_a_hook_gets_nothing_and_a_hook_added_later_is_used_once_the_cache_is_refreshed()
        {
            var user = NewUser(1, with_hook: false);
            // The endpoint answers OK even though the user has no hook yet.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/v1.0/mp/tests/Hooks", user, "{\"type\":\"ConfigChanged\",\"params\":\"before\"}").StatusCode);
            Thread.Sleep(1000);  // the user's queue takes the event at once

            AddHook(user);
            // TrackableCacheUpdater refreshes the cached user on a later tick; until then the events are dropped too.
            Repeat(i => Send(HttpMethod.Post, "api/v1.0/mp/tests/Hooks", user, "{\"type\":\"ConfigChanged\",\"params\":\"after\"}"), user, "after");

            // Dropped, not kept: neither the event from before the hook nor the ServiceRestarted that opened the queue.
            Assert.All(Hooks.Received(user.Key), x => Assert.Contains("after", x.Body));
        }

        [Fact]
        public void A_failing_subscriber_is_retried_at_once_up_to_the_third_attempt_and_the_queue_then_goes_on()
        {
            // Stored in the listener under this user's key. As the status checks below show, the
            // first two deliveries get 500 and later ones get 200.
            var user = NewUser(1);
            Hooks.FailuresLeft[user.Key] = 2;

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, "api/v1.0/mp/tests/Hooks", user, "{\"type\":\"ConfigChanged\",\"params\":\"retried\"}").StatusCode);
            WaitFor(user, "retried");

            var hooks = Hooks.Received(user.Key);
            // Only the first three deliveries are compared: two failures, then the success.
            Assert.Equal(new[] { 500, 500, 200 }, hooks.Select(x => x.Status).Take(3));
            Assert.All(hooks.Skip(3), x => Assert.Equal(200, x.Status));
            // The head of the queue (the ServiceRestarted) is posted again until it is taken; the 30 s pause of the
            // queue's options comes only after three failures in a row.
            Assert.All(hooks.Take(3), x => Assert.Contains("ServiceRestarted", x.Body));
            // All three attempts fall well inside 10 s, far shorter than the 30 s pause.
            Assert.True(hooks[2].Time - hooks[0].Time < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void Media_item_changes_reach_their_owner_as_MediaItemsChanged()
        {
            var user = NewUser(1);
            // Creates a 15 s Commercials item named after the key. The type matches the category
            // the user was granted.
            int id = Created(Send(HttpMethod.Post, "api/v1.0/mp/MediaItems", user, "{\"type\":\"Commercials\",\"name\":\"" + user.Key + "\",\"duration\":15000}"));
            // One event carries both the added id and its initial New status with a null comment.
            Assert.Contains($"\"statusChangedIds\":[{{\"id\":{id},\"status\":\"New\",\"comment\":null}}]", WaitFor(user, $"\"addedIds\":[{id}]"));

            // A PUT that only renames the item is reported under changedIds.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "api/v1.0/mp/MediaItems", user, $"{{\"id\":{id},\"type\":\"Commercials\",\"name\":\"{user.Key} 2\",\"duration\":15000}}").StatusCode);
            WaitFor(user, $"\"changedIds\":[{id}]");

            // The station declines it (PH.Cmd2), with a comment.
            Execute("UPDATE PH SET Cmd2 = 262152, Comment = 'too loud' WHERE id = @id", new { id });
            // The station's comment is passed through in the status entry.
            WaitFor(user, $"\"statusChangedIds\":[{{\"id\":{id},\"status\":\"Declined\",\"comment\":\"too loud\"}}]");

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"api/v1.0/mp/MediaItems/{id}", user).StatusCode);
            WaitFor(user, $"\"deletedIds\":[{id}]");
            // The second delete answers 404, which shows the first one removed the item.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, $"api/v1.0/mp/MediaItems/{id}", user).StatusCode);
        }

        [Fact]
        public void Media_plan_changes_reach_their_owner_as_MediaPlansChanged()
        {
            var user = NewUser(1);
            // Plans are created on schedule 1, the schedule NewUser granted.
            int id = Created(Send(HttpMethod.Post, "api/v1.0/mp/MediaPlans", user, $"{{\"name\":\"{user.Key}\",\"scheduleId\":1,\"status\":\"New\"}}"));
            WaitFor(user, $"\"addedIds\":[{id}]");

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{id}/ChangeStatus?status=Agreed", user).StatusCode);
            // The fragment stops after the status, so any later fields in the entry are not
            // checked.
            WaitFor(user, $"\"statusChangedIds\":[{{\"id\":{id},\"status\":\"Agreed\"");

            // A block id in the yyyy.MM.dd_HH_C00 shape, here 30 days ahead at hour 05.
            var block = DateTime.Today.AddDays(30).ToString("yyyy.MM.dd") + "_05_C00";
            // The spot uses a fresh item from AddItem, so it lies in the user's category.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{id}/Spots", user, $"[{{\"blockId\":\"{block}\",\"mediaItemId\":{AddItem(user)}}}]").StatusCode);
            WaitFor(user, $"\"spotsChangedIds\":[{id}]");

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"api/v1.0/mp/MediaPlans/{id}", user).StatusCode);
            WaitFor(user, $"\"deletedIds\":[{id}]");
        }

        /// <summary>A 10 s media item (44100 Hz) in the user's category.</summary>
        private int AddItem(User user)
        {
            // Duration 10000 ms at 44100 Hz gives SmplSize 441000 (44100 × 10), so the sample
            // count matches the duration.
            int id = Insert("INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, Deleted, StartThis, Archive, Cmd2) " +
                "VALUES (@Key, 'h15.mp3', 10000, 1, 0, 0, 0, 44100, 441000, 0, 0, 0, 8)", user);
            // Links the item to the user's own category, the one the user was granted in NewUser.
            Execute("INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (@id, @CategoryId)", new { id, user.CategoryId });
            return id;
        }

        [Fact]
        public void Target_players_and_profiles_of_a_player_plan_reach_their_owner_as_MediaPlansChanged()
        {
            var user = NewUser(3);
            // The player is bound to this user and to schedule 1.
            int player = Insert("INSERT INTO dmdb_Players (name, apiUserId, scheduleId) VALUES (@Key, @Id, 1)", user);
            int profile = Insert("INSERT INTO dmdb_PlayerProfiles (apiUserId, name, pathToRootId) VALUES (@Id, @Key, '')", user);
            // Player plans are created under the v1.1-mb rp routes and not under the mp ones.
            int id = Created(Send(HttpMethod.Post, "api/v1.1-mb/rp/PlayerMediaPlans", user, $"{{\"name\":\"{user.Key}\",\"scheduleId\":1,\"status\":\"New\"}}"));

            // The body lists the complete set of players and profiles. Each addition is reported
            // as a pair of plan id and relation id.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/v1.1-mb/rp/PlayerMediaPlans/{id}/ToPlayerAndProfiles", user,
                $"{{\"mediaPlanId\":{id},\"playerIds\":[{player}],\"playerProfileIds\":[{profile}]}}").StatusCode);
            WaitFor(user, $"\"playersAddedIds\":[{{\"mediaPlanId\":{id},\"relationId\":{player}}}]");
            WaitFor(user, $"\"profilesAddedIds\":[{{\"mediaPlanId\":{id},\"relationId\":{profile}}}]");

            // Sending empty lists removes both relations, which is reported under the Deleted
            // arrays.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/v1.1-mb/rp/PlayerMediaPlans/{id}/ToPlayerAndProfiles", user,
                $"{{\"mediaPlanId\":{id},\"playerIds\":[],\"playerProfileIds\":[]}}").StatusCode);
            WaitFor(user, $"\"playersDeletedIds\":[{{\"mediaPlanId\":{id},\"relationId\":{player}}}]");
            WaitFor(user, $"\"profilesDeletedIds\":[{{\"mediaPlanId\":{id},\"relationId\":{profile}}}]");
        }

        [Fact]
        public void A_player_bound_to_a_user_synced_and_taken_away_reaches_the_user_as_PlayersChanged()
        {
            var user = NewUser(3);
            // Players bind themselves and report their syncs: rows of the database.
            int player = Insert("INSERT INTO dmdb_Players (name, apiUserId) VALUES (@Key, @Id)", user);
            // The whole params object is matched, so the other two arrays must be empty and in
            // this order.
            WaitFor(user, $"{{\"addedIds\":[{player}],\"deletedIds\":[],\"lastSyncChangedIds\":[]}}");

            // A new state row with a lastSync counts as a sync.
            Execute("INSERT INTO dmdb_PlayerStates (playerId, lastSync) VALUES (@player, @now)", new { player, now = DateTime.Now });
            WaitFor(user, $"{{\"addedIds\":[],\"deletedIds\":[],\"lastSyncChangedIds\":[{player}]}}");

            // Unbinding through the API keeps the player's user, so that says nothing; a player that leaves its user does.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/v1.1-mb/rp/Players/Unbound?ids={player}", user).StatusCode);
            // Clearing apiUserId is what takes the player away from the user, so only this
            // statement should raise deletedIds.
            Execute("UPDATE dmdb_Players SET apiUserId = NULL WHERE id = @player", new { player });
            WaitFor(user, $"{{\"addedIds\":[],\"deletedIds\":[{player}],\"lastSyncChangedIds\":[]}}");
        }

        [Fact]
        public void A_users_schedules_categories_config_and_explicit_play_blocks_reach_it_as_ConfigChanged()
        {
            var user = NewUser(2, allowed_blocks: "OnlyExplicitly");
            // The user is new, so Repeat keeps editing configJson with a different daysLimit until
            // a ConfigChanged arrives.
            Repeat(i => Execute("UPDATE ApiUsers SET configJson = @config WHERE id = @id",
                new { user.Id, config = "{\"apiConfig\":{\"daysLimit\":" + (300 + i) + "},\"allowedBlocks\":\"OnlyExplicitly\"}" }), user, CONFIG_CHANGED);
            // Repeat may have produced more than one ConfigChanged, so later waits count from this
            // figure.
            int seen = Hooks.Received(user.Key).Count(x => x.Body == CONFIG_CHANGED);

            // Each of the next three changes (a schedule, a category, a play block) should add
            // exactly one more ConfigChanged, hence seen + 1 up to seen + 3.
            Execute("INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (@Id, 2, 2)", user);
            WaitFor(user, CONFIG_CHANGED, seen + 1);
            Execute("INSERT INTO ApiUser_AttribVals (apiUserId, attribValsId) VALUES (@Id, 6)", user);
            WaitFor(user, CONFIG_CHANGED, seen + 2);
            Execute("INSERT INTO ApiUsers_PlayBlocks (api_user_id, play_block_id) VALUES (@Id, 1)", user);
            WaitFor(user, CONFIG_CHANGED, seen + 3);

            // Play blocks matter only to a user that may use the explicitly listed ones alone.
            Execute("UPDATE ApiUsers SET configJson = '{\"allowedBlocks\":\"AllMedia\"}' WHERE id = @Id", user);
            // Switching allowedBlocks is itself a config change, so it makes the fourth one.
            WaitFor(user, CONFIG_CHANGED, seen + 4);
            // Gives any late delivery time to arrive before the baseline is taken.
            Thread.Sleep(1000);
            int before = Hooks.Received(user.Key).Count(x => x.Body == CONFIG_CHANGED);
            Execute("INSERT INTO ApiUsers_PlayBlocks (api_user_id, play_block_id) VALUES (@Id, 3)", user);
            // Waits long enough for several ticks. The count must stay equal because play blocks
            // no longer matter under AllMedia.
            Thread.Sleep(3000);
            Assert.Equal(before, Hooks.Received(user.Key).Count(x => x.Body == CONFIG_CHANGED));
        }

        [Fact]
        public void Booked_time_that_changes_the_free_time_of_a_block_reaches_the_users_of_the_schedule_as_GridChanged()
        {
            var (user, plan, spot, block) = NewPlanAndBlock();

            // The plan's spots put again with a second one take 10 s more.
            Assert.StartsWith("{\"updatedItems\":[{", Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{plan}/Spots", user, $"[{spot}]").Content.ReadAsStringAsync().Result);
            // Waiting here makes sure the first booking has been processed before the second PUT
            // changes it.
            WaitFor(user, $"\"spotsChangedIds\":[{plan}]");
            Assert.StartsWith("{\"updatedItems\":[{", Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{plan}/Spots", user, $"[{spot},{spot}]").Content.ReadAsStringAsync().Result);

            // The block is 120 s long and two 10 s spots are booked, so 120000 − 2 × 10000 =
            // 100000 ms are free.
            var grid_changed = JObject.Parse(WaitFor(user, $"{{\"blockId\":\"{block}\",\"freeTimeMs\":100000}}"));
            Assert.Equal("GridChanged", grid_changed.Value<string>("type"));
            // The event names the schedule whose free time changed; schedule 1 is the plan's
            // schedule.
            Assert.Contains(grid_changed["params"]["freeTimeChangeInfos"], x => x.Value<int>("scheduleId") == 1);
        }

        /// <summary>A user's new plan on schedule 1, a 10 s item, and an ads :15 block (120 s) that no other test books: a
        /// working day 200 to 300 days ahead, at a random hour.</summary>
        private (User user, int plan, string spot, string block) NewPlanAndBlock()
        {
            var user = NewUser(1);
            int item = AddItem(user);
            int plan = Created(Send(HttpMethod.Post, "api/v1.0/mp/MediaPlans", user, $"{{\"name\":\"{user.Key}\",\"scheduleId\":1,\"status\":\"New\"}}"));
            WaitFor(user, $"\"addedIds\":[{plan}]");
            // A random date and hour make it unlikely that two runs or tests book the same block.
            var random = new Random();
            // Next(100) returns 0 to 99, so the date is 200 to 299 days ahead before any shift.
            var date = DateTime.Today.AddDays(200 + random.Next(100));
            while (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday || (date.Month == 12 && date.Day == 31)) date = date.AddDays(1);
            // The hour is 0 to 23, written with two digits, in the same id shape used elsewhere.
            string block = $"{date:yyyy.MM.dd}_{random.Next(24):00}_C00";
            return (user, plan, $"{{\"blockId\":\"{block}\",\"mediaItemId\":{item}}}", block);
        }

        [Fact]
        public void The_first_booking_of_the_schedule_in_a_block_reaches_the_users_of_the_schedule_as_GridChanged()
        {
            var (user, plan, spot, block) = NewPlanAndBlock();
            Assert.StartsWith("{\"updatedItems\":[{", Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{plan}/Spots", user, $"[{spot}]").Content.ReadAsStringAsync().Result);
            // One 10 s spot in the 120 s block leaves 110000 ms free.
            WaitFor(user, $"{{\"blockId\":\"{block}\",\"freeTimeMs\":110000}}");
        }

        [Fact]
        public void The_last_booking_of_the_schedule_taken_out_of_a_block_reaches_the_users_of_the_schedule_as_GridChanged()
        {
            var (user, plan, spot, block) = NewPlanAndBlock();
            Assert.StartsWith("{\"updatedItems\":[{", Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{plan}/Spots", user, $"[{spot}]").Content.ReadAsStringAsync().Result);
            WaitFor(user, $"\"spotsChangedIds\":[{plan}]");
            Assert.StartsWith("{\"updatedItems\":[{", Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{plan}/Spots", user, $"[{spot},{spot}]").Content.ReadAsStringAsync().Result);
            WaitFor(user, $"{{\"blockId\":\"{block}\",\"freeTimeMs\":100000}}");

            // The plan deleted with its spots gives the block's whole time back.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, $"api/v1.0/mp/MediaPlans/{plan}", user).StatusCode);
            // With no spots left, the whole 120000 ms is free again.
            WaitFor(user, $"{{\"blockId\":\"{block}\",\"freeTimeMs\":120000}}");
        }

        [Fact]
        public void A_changed_grid_reaches_the_users_of_its_network_as_GridChanged_with_the_dates()
        {
            // A network of its own, whose grid (every day: ads :15 at 00) begins 362 days ahead, so that the rebuilt
            // range (to 365 days ahead) holds 4 of its dates.
            string name = "h15-" + Guid.NewGuid().ToString("N");
            // A fresh network, so only this test's users belong to it.
            int network = Insert("INSERT INTO NETWORKS (name, location) VALUES (@name, 'h15')", new { name });
            int schedule = Insert("INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES (@name, '/h15', 0, 0, @network, 0)", new { name, network });
            int clock = Insert("INSERT INTO GRID_CLOCKS (name, sch_id, network_id) VALUES (@name, NULL, @network)", new { name, network });
            // The clock holds a single block, play block 1.
            Execute("INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (@clock, 1)", new { clock });
            // The grid starts 362 days ahead. With a range reaching 365 days, the dates 362 to 365
            // are 4 days.
            var begin = DateTime.Today.AddDays(362);
            int grid = Insert("INSERT INTO GRIDS (name, bdate, last_changed_dt, network_id) VALUES (@name, @begin, '2020-01-01', @network)", new { name, begin, network });
            // Two GRID_DAYS rows, each placing the clock at hour 0.
            foreach (int week_day in new[] { 8, 9 })
            {
                int day = Insert("INSERT INTO GRID_DAYS (grid_id, week_day) VALUES (@grid, @week_day)", new { grid, week_day });
                Execute("INSERT INTO GRID_CLOCK_POS (day_id, clock_id, hour_num) VALUES (@day, @clock, 0)", new { day, clock });
            }
            // This user belongs to the new network and its schedule.
            var user = NewUser(1, network_id: network, schedule_id: schedule);
            // This user stays on network 1, the default, to check the event for other networks.
            var other_network_user = NewUser(1);

            // Edited again until the rebuild that knows the new network sees the edit.
            string changed = $"{{\"type\":\"GridChanged\",\"params\":{{\"gridChangedDates\":[\"{begin:yyyy-MM-dd}T00:00:00";
            // Each round sets a different last_changed_dt, moved by i days, so every write counts
            // as a new edit.
            Repeat(i => Execute("UPDATE GRIDS SET last_changed_dt = @changed WHERE id = @grid", new { grid, changed = new DateTime(2021, 1, 1).AddDays(i) }), user, changed);
            var dates = JObject.Parse(WaitFor(user, changed))["params"]["gridChangedDates"].Select(x => (DateTime)x);
            // Exactly the four days from begin to begin + 3, in order.
            Assert.Equal(Enumerable.Range(0, 4).Select(i => begin.AddDays(i)), dates);

            // A user of another network hears of it too, without the dates.
            WaitFor(other_network_user, "{\"type\":\"GridChanged\",\"params\":{\"gridChangedDates\":[],");
            // The other network's user must never see the new grid's dates.
            Assert.DoesNotContain(Hooks.Received(other_network_user.Key), x => x.Body.Contains(begin.ToString("yyyy-MM-dd")));
        }

        [Fact]
        public void The_reserve_reset_returns_an_expired_reserve_to_New()
        {
            var user = NewUser(1);
            int id = Created(Send(HttpMethod.Post, "api/v1.0/mp/MediaPlans", user, $"{{\"name\":\"{user.Key}\",\"scheduleId\":1,\"status\":\"New\"}}"));
            WaitFor(user, $"\"addedIds\":[{id}]");
            // interval=1 reserves the plan for one hour.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, $"api/v1.0/mp/MediaPlans/{id}/ChangeStatus?status=Reserved&interval=1", user).StatusCode);
            WaitFor(user, $"\"statusChangedIds\":[{{\"id\":{id},\"status\":\"Reserved\"");

            // Reserved for one hour, two hours ago; the reset runs at start and every 150 ticks, here at once.
            Execute("UPDATE mp_mediaplans SET reserv_from = @from WHERE id = @id", new { id, from = DateTime.Now.AddHours(-2) });
            // The reset works on a connection it is given. A raw SqlConnection from the fixture's
            // connection string is passed, and the call is awaited with Wait().
            using (var connection = new SqlConnection(_api.Sql.ConnectionString))
                _api.Services.GetRequiredService<MediaPlanReserveReset>().UpdateAsync(connection).Wait();

            using (var c = _api.Sql.Connection())
                Assert.Equal((1, 3, null, null), c.QuerySingle<(int, int, DateTime?, int?)>("SELECT status, prev_status, reserv_from, reserv_term FROM mp_mediaplans WHERE id = @id", new { id }));
            // The reset is also announced to the owner as a status change back to New.
            WaitFor(user, $"\"statusChangedIds\":[{{\"id\":{id},\"status\":\"New\"");
        }

        [Fact]
        public void The_nightly_telemetry_stops_at_the_refused_licence()
        {
            // NightBackgroundService starts it once a night (at a random time between 01:00 and 04:00 tomorrow); here it
            // is called as the service calls it.
            var log = new LogLines();
            // Added to the program's own logger factory, so the provider also receives lines from
            // the HTTP client the telemetry uses.
            _api.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);

            // ThrowsAsync returns a task; Result blocks on it and gives back the exception.
            var refused = Assert.ThrowsAsync<PublicBusinessException>(() => _api.Services.GetRequiredService<ITelemetryService>().Send()).Result;
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Equal("License key is not available", refused.Message);
            // The refusal shows in the log of the content server's client.
            Assert.Contains(log.Lines, x => x.StartsWith("System.Net.Http.HttpClient.ISolrovanRestApiService") && x.EndsWith("api/Info/LicenseKey"));
            // The response line ends with the 403 status.
            Assert.Contains(log.Lines, x => x.StartsWith("System.Net.Http.HttpClient.ISolrovanRestApiService") && x.EndsWith(" - 403"));
        }

        [Fact]
        public void The_nightly_telemetry_goes_to_the_configured_server()
        {
            // The base address comes from an in-memory configuration, so no file or environment
            // setting is needed.
            var config = new ApiServiceConfig(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["TelemetryServiceOptions:BaseAddress"] = "http://telemetry.example.com/" })
                .Build());
            using var client = new HttpClient();
            // Only the client and config matter here. The constructor should set the client's
            // BaseAddress from the configured value, which is the only thing checked.
            new TelemetryService(client, config, NullLogger<TelemetryService>.Instance, null, null, null, null,
                _api.Services.GetRequiredService<IWebHostEnvironment>());
            Assert.Equal(new Uri("http://telemetry.example.com/"), client.BaseAddress);
        }

        private class LogLines : ILoggerProvider
        {
            /// <summary>
            /// One queue is shared by all loggers this provider creates. A concurrent queue is used
            /// because the program logs from many threads.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            /// <summary>
            /// Each logger gets the shared queue and its own category.
            /// </summary>
            public ILogger CreateLogger(string category) => new Logger { Lines = Lines, Category = category };

            public void Dispose() { }

            private class Logger : ILogger
            {
                public ConcurrentQueue<string> Lines;
                public string Category;
                /// <summary>
                /// No scope support; scopes are ignored.
                /// </summary>
                public IDisposable BeginScope<TState>(TState state) => null;
                /// <summary>
                /// Every level is enabled, so nothing is filtered before Log.
                /// </summary>
                public bool IsEnabled(LogLevel level) => true;
                /// <summary>
                /// Formats with the supplied formatter and prefixes the category and a bar, the
                /// shape the telemetry test matches on.
                /// </summary>
                public void Log<TState>(LogLevel level, EventId id, TState state, Exception e, Func<TState, Exception, string> formatter) =>
                    Lines.Enqueue(Category + "|" + formatter(state, e));
            }
        }

        [Fact]
        public void Subscribe_writes_the_users_one_hook_and_announces_it_and_unsubscribe_removes_it()
        {
            var user = NewUser(1);
            // Mediator handlers are resolved from a scope, as a request would resolve them.
            using var scope = _api.Services.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            // Reads the user's hook rows afresh on every call, so the asserts see the state after
            // each command.
            var hooks = new Func<IEnumerable<(string url, string config)>>(() => _api.Sql.Connection().Query<(string, string)>("SELECT url, configJson FROM ApiUserHooks WHERE apiUserId = @Id", user));

            // The address must be absolute http(s) and not loopback.
            foreach (var refused_url in new[] { "hooks/" + user.Key, "http://127.0.0.1:5080/" + user.Key, "ftp://hooks.example.com/" })
            {
                var refused = mediator.Send(new SubscribeCommand(user.Id, new WebHookSubscription { CallbackUrl = refused_url })).Result;
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                // The error text quotes the refused URL exactly.
                Assert.Equal($"Callback Url '{refused_url}' is not valid", refused.Error);
            }

            var headers = new Dictionary<string, string> { ["X-Partner-Token"] = user.Key };
            var result = mediator.Send(new SubscribeCommand(user.Id, new WebHookSubscription { CallbackUrl = "https://hooks.example.com/" + user.Key, CallbackCustomHeaders = headers })).Result;
            Assert.False(result.HasErrors, result.Error);
            // The hook it had is replaced.
            var hook = Assert.Single(hooks());
            Assert.Equal("https://hooks.example.com/" + user.Key, hook.url);
            Assert.Equal(user.Key, (string)JObject.Parse(hook.config)["callbackHeaders"]["X-Partner-Token"]);
            // Announced to the sender of the services (which posts nothing).
            var sent = ((ApiFixture.NoWebHooks)_api.Services.GetRequiredService<IWebHookSender>()).Posted;
            // ReferenceEquals requires the event's params to be the same dictionary object that
            // was passed in.
            Assert.Contains(sent, x => x.ApiClientId == user.Id && x.Event.Type == NotificationEventType.HookSubscriptionChanged && ReferenceEquals(x.Event.Params, headers));

            // Unsubscribe deletes the user's hook row, as the next check shows.
            Assert.False(mediator.Send(new UnsubscribeCommand(user.Id)).Result.HasErrors);
            Assert.Empty(hooks());
            // Id 0 matches no user and is refused with BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, mediator.Send(new UnsubscribeCommand(0)).Result.StatusCode);
        }
    }
}
