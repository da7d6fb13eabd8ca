/*
 * Integration tests for the player, player profile, schedule slice and play history endpoints.
 * They seed rows straight into the database through Sql, AddPlayer and AddPlanWithSpots, call the
 * running program over HTTP through Call, and check both the JSON replies and the tables. Every
 * row a test adds carries that test's _tag, so name filters and totals only count that test's own
 * rows. xUnit builds a new instance for each test, so each test gets a fresh tag. The collection
 * attribute shares one ApiFixture across the collection and keeps its tests from running in
 * parallel. The hook test makes its own API user and waits for the program's caches to admit it
 * before it seeds anything.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Dapper;
using MediaIntegration.Tests.Fixtures;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIntegration.Tests.Jobs
{
    /// <summary>Players, player profiles, schedule slices and play history by player (rp, 1.1-mb) over HTTP on the started
    /// program (ApiFixture), as the MediaBox user of tests/data/jobs.sql (key-mediabox, id 5); each test adds the players,
    /// plans and users it changes, named after its own tag. The player trackers through a hook of a user of its own.</summary>
    [Collection(ApiCollection.Name)]
    public class PlayerJobTests
    {
        /// <summary>
        /// Route prefix that Call puts in front of every relative uri.
        /// </summary>
        private const string RP = "api/v1.1-mb/rp/";
        /// <summary>
        /// Default owner of the players AddPlayer inserts; the plan rows in AddPlanWithSpots write
        /// this same id 5 as a literal.
        /// </summary>
        private const int MEDIABOX_USER = 5;

        private readonly ApiFixture _api;
        /// <summary>
        /// "h13-" plus the first 8 hex digits of a new GUID, so two tests never share a tag.
        /// </summary>
        private readonly string _tag = "h13-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public PlayerJobTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Returns the status with the parsed body. An empty body gives null. Error replies parse
        /// as JSON strings, which is why tests can cast body to string to read a message.
        /// </summary>
        private (HttpStatusCode status, JToken body) Call(HttpMethod method, string uri, object body = null, string key = "key-mediabox")
        {
            var response = _api.Send(method, RP + uri, key, body);
            var text = response.Content.ReadAsStringAsync().Result;
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>
        /// Picks the Dapper call by the SQL text: a statement containing "OUTPUT INSERTED.id"
        /// returns the new row's id through QuerySingle, any other statement returns the
        /// affected-row count. An insert whose id is wanted must include that exact text.
        /// </summary>
        private int Sql(string sql, object param = null)
        {
            // Each call opens its own connection and disposes it when the method returns.
            using var connection = _api.Sql.Connection();
            return sql.Contains("OUTPUT INSERTED.id") ? connection.QuerySingle<int>(sql, param) : connection.Execute(sql, param);
        }

        /// <summary>
        /// The enabled flag fills both activated and playbackEnabled, and requestPeriod is fixed at
        /// 60. The tests read these back as syncEnabled, playbackEnabled and syncPeriod 60, with
        /// extName as the API name and remoteName as computerName. A null ext_name makes a player
        /// that name filters skip.
        /// </summary>
        private int AddPlayer(string ext_name, int? schedule_id, bool enabled, int api_user_id = MEDIABOX_USER) => Sql(
            "INSERT INTO dmdb_Players (name, extName, remoteName, ipAddress, apiUserId, scheduleId, activated, requestPeriod, playbackEnabled) " +
            "OUTPUT INSERTED.id VALUES (@name, @ext_name, @remote, '10.9.0.1', @api_user_id, @schedule_id, @enabled, 60, @enabled)",
            new { name = _tag, ext_name, remote = _tag + "-pc", api_user_id, schedule_id, enabled });

        /// <summary>A player plan of the MediaBox user on schedule 1 with one spot of PH 7 ("Ads :15", grid block 2) at
        /// each of the given times, linked to the player.</summary>
        private int AddPlanWithSpots(int player_id, params DateTime[] times)
        {
            // Begin and end dates are the dates of the earliest and latest spot times. times.Min()
            // throws on an empty array, so at least one time is required. ignoreByMediaPlaner 1
            // marks a player plan, as the other test file's last test sets out.
            int plan_id = Sql("INSERT INTO mp_mediaplans (users_id, tariff_scales_id, covenantees_id, schedules_id, name, begin_date, end_date, " +
                "modify_date, status, network_id, ignoreByMediaPlaner, mode, force_simplified_state_check_mode) OUTPUT INSERTED.id " +
                "VALUES (5, 1, 5, 1, @name, @begin, @end, @begin, 1, 1, 1, 1, 0)", new { name = _tag, begin = times.Min().Date, end = times.Max().Date });
            // Spot i gets plan_number i + 1 in both its phonogram row and its position row; that
            // shared number ties the position to PH 7.
            for (int i = 0; i < times.Length; i++)
            {
                Sql("INSERT INTO mp_phonograms (ph_id, mediaplan_id, covenantee_id, plan_number) VALUES (7, @plan_id, 5, @number)", new { plan_id, number = i + 1 });
                Sql("INSERT INTO mp_positions (mediaplans_id, users_id, date, block_number, plan_number, version, type, position, placementMethod, " +
                    "grid_block_id, sort_position) VALUES (@plan_id, 5, @date, 1, @number, 0, 1, 0, 0, 2, 0)", new { plan_id, date = times[i], number = i + 1 });
            }
            // Without this link row the player endpoints would not reach the plan.
            Sql("INSERT INTO dmdb_Player_MediaPlan (playerId, mediaPlanId) VALUES (@player_id, @plan_id)", new { player_id, plan_id });
            return plan_id;
        }

        [Fact]
        public void Players_are_listed_by_filter_and_page_and_read_one_by_one_but_not_another_users()
        {
            // a is named, scheduled and enabled; b is named, unscheduled and disabled; unnamed has
            // a null extName on schedule 1.
            int a = AddPlayer(_tag + " A", 1, true), b = AddPlayer(_tag + " B", null, false), unnamed = AddPlayer(null, 1, true);
            // Only a gets a state row, so only a has a lastSync to read back.
            Sql("INSERT INTO dmdb_PlayerStates (playerId, lastSync) VALUES (@a, '2024-06-01 10:00:00')", new { a });

            // A player with no name is passed over by the name filter.
            var (status, list) = Call(HttpMethod.Get, $"Players?NameStartWith={_tag.ToUpperInvariant()}");
            Assert.Equal(HttpStatusCode.OK, status);
            // The upper-cased tag still matches, so the name filter ignores case. a comes before
            // b, and unnamed is left out.
            Assert.Equal(new[] { a, b }, list["pageItems"].Select(x => (int)x["id"]));
            // Both flags false leave b only, since a is enabled.
            Assert.Equal(b, (int)Call(HttpMethod.Get, $"Players?NameStartWith={_tag}&PlaybackEnabled=false&SyncEnabled=false").body["pageItems"].Single()["id"]);
            // Of the two ids asked for, b has no schedule, so ScheduleId=1 keeps only unnamed.
            Assert.Equal(unnamed, (int)Call(HttpMethod.Get, $"Players?IdsIncludeIn={b}&IdsIncludeIn={unnamed}&ScheduleId=1").body["pageItems"].Single()["id"]);
            var page = Call(HttpMethod.Get, $"Players?NameStartWith={_tag}&Page=1&PerPage=1").body;
            // The list of a then b with Page=1 and PerPage=1 gives b, so pages count from zero,
            // and total still counts both matches.
            Assert.Equal((2, b), ((int)page["total"], (int)page["pageItems"].Single()["id"]));

            var (one_status, one) = Call(HttpMethod.Get, $"Players/{a}");
            Assert.Equal(HttpStatusCode.OK, one_status);
            Assert.Equal((_tag + " A", _tag + "-pc", "10.9.0.1", 1, true, 60), ((string)one["name"], (string)one["computerName"], (string)one["ipAddress"],
                (int)one["scheduleId"], (bool)one["syncEnabled"], (int)one["syncPeriod"]));
            // Read from the dmdb_PlayerStates row inserted above.
            Assert.Equal(new DateTime(2024, 6, 1, 10, 0, 0), (DateTime)one["lastSync"]);
            // Player 4 is MediaBox 2's.
            Assert.Equal(HttpStatusCode.NotFound, Call(HttpMethod.Get, "Players/4").status);
        }

        [Fact]
        public void A_player_is_updated_with_a_granted_schedule_only()
        {
            int id = AddPlayer(_tag, null, false);
            // b-style player (no schedule, disabled) gets schedule 2, both flags on and a
            // 90-second period in one PUT.
            var (status, player) = Call(HttpMethod.Put, "Players", new { id, name = _tag + " new", scheduleId = 2, syncEnabled = true, playbackEnabled = true, syncPeriod = 90 });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal((_tag + " new", 2, true, true, 90), ((string)player["name"], (int)player["scheduleId"], (bool)player["syncEnabled"],
                (bool)player["playbackEnabled"], (int)player["syncPeriod"]));

            // Schedule 3 is granted to no one; player 4 is another user's; a name is required.
            var refused = Call(HttpMethod.Put, "Players", new { id, name = "x", scheduleId = 3, syncPeriod = 90 });
            // The message comes back as the whole JSON string body.
            Assert.Equal((HttpStatusCode.BadRequest, "Schedule with id '3' not found"), (refused.status, (string)refused.body));
            Assert.Equal("Failed to update player with id=4", (string)Call(HttpMethod.Put, "Players", new { id = 4, name = "x", scheduleId = 1, syncPeriod = 90 }).body);
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Put, "Players", new { id, name = "", syncPeriod = 90 }).status);
            // Still 2 after the three refused updates, so a refused PUT leaves the player
            // unchanged.
            Assert.Equal(2, (int)Call(HttpMethod.Get, $"Players/{id}").body["scheduleId"]);
        }

        [Fact]
        public void Group_params_go_to_the_users_players_and_unbinding_drops_plans_and_profiles_and_disables()
        {
            int a = AddPlayer(_tag + " A", 1, true), b = AddPlayer(_tag + " B", 1, true);
            // Player 4 belongs to another user, so it is rejected on its own while a and b are
            // updated.
            var (status, result) = Call(HttpMethod.Put, $"Players/UpdateGroupParams?ids={a}&ids={b}&ids=4&ScheduleId=2&PlaybackEnabled=false");
            Assert.Equal(HttpStatusCode.OK, status);
            // The order of updatedItems is not relied on, hence the sort.
            Assert.Equal(new[] { a, b }, result["updatedItems"].Select(x => (int)x).OrderBy(x => x));
            Assert.Equal(4, (int)result["rejectedItems"].Single()["item"]);
            var updated = Call(HttpMethod.Get, $"Players/{b}").body;
            // Only the given fields change; syncEnabled stays true from AddPlayer.
            Assert.Equal((2, false, true), ((int)updated["scheduleId"], (bool)updated["playbackEnabled"], (bool)updated["syncEnabled"]));
            Assert.Equal("No params to update", (string)Call(HttpMethod.Put, $"Players/UpdateGroupParams?ids={a}").body);
            // A schedule no one is granted fails the whole call rather than single items.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Put, $"Players/UpdateGroupParams?ids={a}&ScheduleId=3").status);

            // A plan tomorrow at 08:00 linked to a, for unbinding to remove.
            AddPlanWithSpots(a, DateTime.Today.AddDays(1).AddHours(8));
            Assert.Equal(HttpStatusCode.Created, Call(HttpMethod.Post, "PlayerProfiles", new { name = _tag, playerIds = new[] { a, b } }).status);
            // 99999 is no player, so it comes back rejected next to the updated a.
            var unbound = Call(HttpMethod.Put, $"Players/Unbound?ids={a}&ids=99999").body;
            Assert.Equal((a, 99999), ((int)unbound["updatedItems"].Single(), (int)unbound["rejectedItems"].Single()["item"]));
            var player = Call(HttpMethod.Get, $"Players/{a}").body;
            Assert.Equal((JTokenType.Null, false, false), (player["scheduleId"].Type, (bool)player["syncEnabled"], (bool)player["playbackEnabled"]));
            using (var connection = _api.Sql.Connection())
            {
                // Unbinding removes a's plan links and its profile link, while b keeps its link to
                // the shared profile.
                Assert.Equal(0, connection.ExecuteScalar<int>("SELECT COUNT(id) FROM dmdb_Player_MediaPlan WHERE playerId = @a", new { a }));
                Assert.Equal(new[] { b }, connection.Query<int>("SELECT playerId FROM dmdb_Player_PlayerProfile WHERE playerId IN @ids", new { ids = new[] { a, b } }));
            }
            // Unbound with no ids at all is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Put, "Players/Unbound").status);
        }

        [Fact]
        public void Profiles_are_created_in_a_tree_moved_with_their_subtree_and_deleted_with_it()
        {
            int player = AddPlayer(_tag, 1, true);
            // Asserts Created with the reply text as the failure message and returns the new
            // profile's id.
            int Create(object profile)
            {
                var (status, body) = Call(HttpMethod.Post, "PlayerProfiles", profile);
                Assert.True(status == HttpStatusCode.Created, body?.ToString());
                return (int)body["id"];
            }
            int root = Create(new { name = _tag + " root" });
            // pathToRootId lists ancestor ids from the root, joined by '/': shop under root is
            // "{root}", corner under shop is "{root}/{shop}".
            int shop = Create(new { name = _tag + " shop", pathToRootId = $"{root}", address = _tag + " 1 Street", playerIds = new[] { player } });
            int corner = Create(new { name = _tag + " corner", pathToRootId = $"{root}/{shop}" });
            // An empty path makes another root.
            int other_root = Create(new { name = _tag + " other root", pathToRootId = "" });
            Assert.Equal(new[] { player }, Call(HttpMethod.Get, $"PlayerProfiles/{shop}").body["playerIds"].Select(x => (int)x));

            // Same name (of a profile with no address), a path that is not the parent's, a player of another user, an empty name.
            Assert.Equal(HttpStatusCode.Conflict, Call(HttpMethod.Post, "PlayerProfiles", new { name = _tag + " root" }).status);
            // With check_unique_name=false the same name is accepted, here under other_root.
            Assert.Equal(HttpStatusCode.Created, Call(HttpMethod.Post, "PlayerProfiles?check_unique_name=false", new { name = _tag + " root", pathToRootId = $"{other_root}" }).status);
            // Only shop's id as the path does not match shop's own path "{root}" followed by shop,
            // so it is refused.
            Assert.Equal("Parent PlayerProfile with id='" + shop + "' has different root path",
                (string)Call(HttpMethod.Post, "PlayerProfiles", new { name = _tag + " x", pathToRootId = $"{shop}" }).body);
            Assert.Equal("Players with ids='4' not found", (string)Call(HttpMethod.Post, "PlayerProfiles", new { name = _tag + " y", playerIds = new[] { 4 } }).body);
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Post, "PlayerProfiles", new { name = "" }).status);

            var named = Call(HttpMethod.Get, $"PlayerProfiles?NameStartWith={_tag}&Page=1&PerPage=2").body;
            // The five are root, shop, corner, other root and the second "root" from the unchecked
            // create; refused creates add nothing. PerPage=2 caps the page at two.
            Assert.Equal((5, 2), ((int)named["total"], named["pageItems"].Count()));
            // shop is the only profile given an address.
            Assert.Equal(shop, (int)Call(HttpMethod.Get, $"PlayerProfiles?AddressStartWith={_tag}").body["pageItems"].Single()["id"]);
            // The path prefix keeps root's descendants, so other_root drops out even though its id
            // was asked for.
            Assert.Equal(new[] { shop, corner }, Call(HttpMethod.Get, $"PlayerProfiles?PathToRootIdStartWith={root}&IdsIncludeIn={shop}&IdsIncludeIn={corner}&IdsIncludeIn={other_root}")
                .body["pageItems"].Select(x => (int)x["id"]));

            // Moving the shop under the other root moves its corner too.
            var (moved_status, moved) = Call(HttpMethod.Put, "PlayerProfiles", new { id = shop, name = _tag + " shop", address = _tag + " 1 Street", pathToRootId = $"{other_root}", playerIds = new[] { player } });
            Assert.Equal((HttpStatusCode.OK, $"{other_root}"), (moved_status, (string)moved["pathToRootId"]));
            // The child's stored path is rewritten along with its parent's move.
            Assert.Equal($"{other_root}/{shop}", (string)Call(HttpMethod.Get, $"PlayerProfiles/{corner}").body["pathToRootId"]);
            // Putting shop under its own child corner is refused.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Put, "PlayerProfiles", new { id = shop, name = _tag + " shop", pathToRootId = $"{corner}" }).status);

            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Delete, $"PlayerProfiles/{shop}").status);
            // Deleting shop took its child corner with it.
            Assert.Equal($"PlayerProfile with id='{corner}' not found", (string)Call(HttpMethod.Get, $"PlayerProfiles/{corner}").body);
            using (var connection = _api.Sql.Connection())
                Assert.Equal(0, connection.ExecuteScalar<int>("SELECT COUNT(id) FROM dmdb_Player_PlayerProfile WHERE playerId = @player", new { player }));
            // Profiles outside the deleted subtree remain.
            Assert.Equal(HttpStatusCode.OK, Call(HttpMethod.Get, $"PlayerProfiles/{other_root}").status);
            // A second delete of the same id is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Delete, $"PlayerProfiles/{shop}").status);
            // Profile 5 is MediaBox 2's.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Get, "PlayerProfiles/5").status);
        }

        [Fact]
        public void Schedule_slices_and_play_history_show_the_planned_spots_of_a_players_plans()
        {
            // unscheduled has no schedule, so its slices cannot be built.
            int player = AddPlayer(_tag, 1, true), unscheduled = AddPlayer(_tag + " none", null, false);
            // 08:00 three days ago, inside the history window asked for below.
            var played = DateTime.Today.AddDays(-3).AddHours(8);
            // Before the start asked for and later today: outside the range that play history clamps to.
            int plan = AddPlanWithSpots(player, played, DateTime.Today.AddDays(-75).AddHours(8), DateTime.Today.AddHours(12));
            // A profile with no players, reached only through the plan link inserted next.
            int profile = (int)Call(HttpMethod.Post, "PlayerProfiles", new { name = _tag }).body["id"];
            Sql("INSERT INTO dmdb_PlayerProfile_MediaPlan (playerProfileId, mediaPlanId) VALUES (@profile, @plan)", new { profile, plan });

            // The same block is expected both through the player's own plan link and through the
            // profile's plan link.
            foreach (var uri in new[] { $"ScheduleSlices/GetByPlayerId?id={player}&date={played:yyyy-MM-dd}",
                                        $"ScheduleSlices/GetByProfileId?id={profile}&schedule_id=1&date={played:yyyy-MM-dd}" })
            {
                var (status, blocks) = Call(HttpMethod.Get, uri);
                Assert.True(status == HttpStatusCode.OK, uri + " " + blocks);
                // Exactly one block of the day has items: the one holding the 08:00 spot.
                var block = blocks.Single(x => x["playerMediaItems"].Any());
                // Block ids read day, two-digit hour and block code, here hour 08 and C00.
                Assert.Equal($"{played:yyyy.MM.dd}_08_C00", (string)block["id"]);
                // The item id is the spot's PH 7.
                Assert.Equal((7, plan), ((int)block["playerMediaItems"].Single()["id"], (int)block["playerMediaItems"].Single()["mediaPlanId"]));
            }
            Assert.Equal($"Schedule for Player with id={unscheduled} not found",
                (string)Call(HttpMethod.Get, $"ScheduleSlices/GetByPlayerId?id={unscheduled}&date={played:yyyy-MM-dd}").body);
            Assert.Equal("Schedule with id='3' is invalid for Api User id='5'",
                (string)Call(HttpMethod.Get, $"ScheduleSlices/GetByProfileId?id={profile}&schedule_id=3&date={played:yyyy-MM-dd}").body);

            // Window from 60 days back to tomorrow; the spot 75 days back and today's 12:00 spot
            // are both left out, so one item remains.
            var (history_status, history) = Call(HttpMethod.Get, $"PlayHistory/{player}?start_date={DateTime.Today.AddDays(-60):yyyy-MM-dd}&end_date={DateTime.Today.AddDays(1):yyyy-MM-dd}");
            Assert.Equal(HttpStatusCode.OK, history_status);
            var item = history.Single();
            Assert.Equal((plan, 7, played, 30000, "Commercials", "Ads :15"), ((int)item["mediaplanId"], (int)item["mediaItemId"], (DateTime)item["playTime"],
                (int)item["playSize"], (string)item["blockType"], (string)item["blockName"]));
            // A start after the end is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, Call(HttpMethod.Get, $"PlayHistory/{player}?start_date=2026-02-01&end_date=2026-01-01").status);
            // Another user's player gives an empty list, not an error.
            Assert.Empty(Call(HttpMethod.Get, $"PlayHistory/4?start_date={DateTime.Today.AddDays(-60):yyyy-MM-dd}&end_date={DateTime.Today:yyyy-MM-dd}").body);
        }

        [Fact]
        public void Play_history_by_player_reaches_back_six_months()
        {
            int player = AddPlayer(_tag, 1, true);
            // 45 days back, inside the six months.
            var played = DateTime.Today.AddDays(-45).AddHours(8);
            // Seven months back is before the six months that play history clamps the start to.
            AddPlanWithSpots(player, played, DateTime.Today.AddMonths(-7).AddHours(8));
            // Asks from eight months back; only the 45-day spot comes back, as the seven-month one
            // falls before the clamped start.
            var (status, history) = Call(HttpMethod.Get, $"PlayHistory/{player}?start_date={DateTime.Today.AddMonths(-8):yyyy-MM-dd}&end_date={DateTime.Today:yyyy-MM-dd}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(played, (DateTime)history.Single()["playTime"]);
        }

        [Fact]
        public void A_new_player_a_last_sync_and_a_player_moved_away_reach_the_users_hook_as_PlayersChanged()
        {
            // A fresh API user whose key is the tag, so its players and hook are this test's
            // alone.
            int user = Sql("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId, networkId, phCategoryId, configJson, deleted) OUTPUT INSERTED.id " +
                "VALUES (@tag, 3, @tag, 5, 1, 4, '{\"apiConfig\":{},\"allowedBlocks\":\"All\"}', 0)", new { tag = _tag });
            // The hook URL ends in the tag, which is what Hooks.WaitFor matches deliveries on.
            Sql("INSERT INTO ApiUserHooks (apiUserId, url, configJson) VALUES (@user, @url, '{\"callbackHeaders\":{}}')", new { user, url = _api.Hooks.Url + _tag });
            // The caches take the user and its hook on a tick: the user's key is admitted then.
            for (var waited = Stopwatch.StartNew(); Call(HttpMethod.Get, "Players", key: _tag).status != HttpStatusCode.OK; Thread.Sleep(250))
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "the new user's key is not admitted");

            // Owned by the new user, so its changes reach that user's hook.
            int player = AddPlayer(_tag, null, false, user);
            // A state that has never synced is not news; its first sync is.
            Sql("INSERT INTO dmdb_PlayerStates (playerId) VALUES (@player)", new { player });
            // The first notice lists the new player as added only, with empty deleted and
            // last-sync lists.
            _api.Hooks.WaitFor(_tag, $"\"addedIds\":[{player}],\"deletedIds\":[],\"lastSyncChangedIds\":[]");
            // Setting lastSync for the first time brings the lastSyncChangedIds notice.
            Sql("UPDATE dmdb_PlayerStates SET lastSync = @now WHERE playerId = @player", new { player, now = DateTime.Now });
            _api.Hooks.WaitFor(_tag, $"\"lastSyncChangedIds\":[{player}]");
            // Moving the player to user 6 reaches this user's hook as deleted.
            Sql("UPDATE dmdb_Players SET apiUserId = 6 WHERE id = @player", new { player });
            _api.Hooks.WaitFor(_tag, $"\"deletedIds\":[{player}]");
            // Checks the program's captured output for the player update failure message.
            Assert.DoesNotContain("Failed to update Player", _api.Output);
        }
    }
}
