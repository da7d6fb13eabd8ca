/*
 * Integration tests for the player media plan endpoints of one MediaBox user. They cover plain
 * create, read, rename and delete, validation messages, status changes, spot replacement inside a
 * time window, spot adding, player and profile targets, the combined Full create and update,
 * rollback of a failed Full call, and keeping player plans apart from mp plans. Send returns raw
 * status and text, Ok asserts the expected status and parses the JSON, and Refused asserts a 400
 * whose body contains a message. Plan names get a GUID suffix because plan names must be unique.
 * Block and Window build the block ids and time query strings, all around the one static Day.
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
    /// <summary>Player media plans (rp, 1.1-mb) of the MediaBox user (key-mediabox, covenantee 5), over HTTP on the
    /// started program (ApiFixture). Each test makes its own plans (schedule 2, working-day clock: N00 news :00, C00 ads
    /// :15 of 120 s, C01 ads :45; items 7 of 30 s and 8 of 20 s are the user's, 9 is MediaBox 2's).</summary>
    [Collection(ApiCollection.Name)]
    public class PlayerMediaPlanJobTests
    {
        /// <summary>
        /// Default key; Refused and Send take "key-mediabox-2" to act as the other MediaBox user.
        /// </summary>
        private const string KEY = "key-mediabox";
        /// <summary>
        /// Route of the player plan endpoints; Send is given full routes, unlike the other file's
        /// Call.
        /// </summary>
        private const string PLANS = "api/v1.1-mb/rp/PlayerMediaPlans";

        // A working day well inside the edit range (now .. today + daysLimit), away from 31 December's clock.
        private static readonly DateTime Day = WorkingDay(DateTime.Today.AddDays(12));

        /// <summary>
        /// Shared fixture instance running the program.
        /// </summary>
        private readonly ApiFixture _api;

        public PlayerMediaPlanJobTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Moves forward past Saturdays, Sundays and 31 December: a Saturday becomes the following
        /// Monday, and a 31 December falling on a Friday moves on to the Monday after.
        /// </summary>
        private static DateTime WorkingDay(DateTime day)
        {
            while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday || (day.Month == 12 && day.Day == 31))
                day = day.AddDays(1);
            return day;
        }

        /// <summary>
        /// Block(Day, 10, "C00") gives Day as yyyy.MM.dd, then "_10_C00"; hour 9 is padded to "09".
        /// </summary>
        private static string Block(DateTime day, int hour, string block) => $"{day:yyyy.MM.dd}_{hour:00}_{block}";

        /// <summary>
        /// Both ends are local times with no zone, joined as start_time and end_time query
        /// parameters.
        /// </summary>
        private static string Window(DateTime from, DateTime to) => $"start_time={from:yyyy-MM-ddTHH:mm:ss}&end_time={to:yyyy-MM-ddTHH:mm:ss}";

        private (HttpStatusCode status, string body) Send(HttpMethod method, string uri, object body = null, string key = KEY)
        {
            var response = _api.Send(method, uri, key, body);
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// The failure message carries method, uri, status and body. An empty body, as from a
        /// delete, returns null.
        /// </summary>
        private JToken Ok(HttpMethod method, string uri, object body = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var (status, text) = Send(method, uri, body);
            Assert.True(status == expected, $"{method} {uri}: {status} {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Only a substring of the body is checked, so messages with ids or long texts can be
        /// matched by their stable part.
        /// </summary>
        private void Refused(HttpMethod method, string uri, object body, string message, string key = KEY)
        {
            var (status, text) = Send(method, uri, body, key);
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains(message, text);
        }

        /// <summary>
        /// A GUID suffix keeps each created name unique, since a repeated name is refused.
        /// </summary>
        private int CreatePlan(string name) =>
            (int)Ok(HttpMethod.Post, PLANS, new { name = name + " " + Guid.NewGuid().ToString("N"), scheduleId = 2, status = "New" }, HttpStatusCode.Created)["id"];

        /// <summary>
        /// An id of 0 asks for a new spot, while an existing spot's id keeps that spot. A
        /// media_plan_id that differs from the plan in the route is rejected as WrongMediaPlanId.
        /// </summary>
        private static object Spot(string block_id, int media_item_id, int id = 0, int media_plan_id = 0) =>
            new { id, mediaPlanId = media_plan_id, blockId = block_id, mediaItemId = media_item_id };

        /// <summary>A player of the caller with a profile, made for one test.</summary>
        private (int player_id, int profile_id) OwnPlayerAndProfile()
        {
            // A GUID name lets the inserted rows be found again below, since Execute returns only
            // row counts.
            string name = "h14 " + Guid.NewGuid().ToString("N");
            using var connection = _api.Sql.Connection();
            // The player is on schedule 2, the same schedule the test plans use.
            connection.Execute("INSERT INTO dmdb_Players (name, apiUserId, scheduleId, activated, playbackEnabled) VALUES (@name, 5, 2, 1, 1)", new { name });
            connection.Execute("INSERT INTO dmdb_PlayerProfiles (apiUserId, name, pathToRootId) VALUES (5, @name, '')", new { name });
            return (connection.QuerySingle<int>("SELECT id FROM dmdb_Players WHERE name = @name", new { name }),
                connection.QuerySingle<int>("SELECT id FROM dmdb_PlayerProfiles WHERE name = @name", new { name }));
        }

        [Fact]
        public void A_plan_is_created_read_renamed_and_deleted()
        {
            var (status, text) = Send(HttpMethod.Post, PLANS, new { name = "h14 plan " + Guid.NewGuid().ToString("N"), scheduleId = 2, status = "New" });
            Assert.Equal(HttpStatusCode.Created, status);
            var plan = JToken.Parse(text);
            int id = (int)plan["id"];
            Assert.Equal(2, (int)plan["scheduleId"]);
            // The new plan shows up in the list as well as by id.
            Assert.Contains(Ok(HttpMethod.Get, PLANS), x => (int)x["id"] == id);
            Assert.Equal("New", (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["status"]);

            string new_name = "h14 renamed " + Guid.NewGuid().ToString("N");
            Assert.Equal(new_name, (string)Ok(HttpMethod.Put, PLANS, new { id, name = new_name })["name"]);
            Assert.Equal(new_name, (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["name"]);

            Ok(HttpMethod.Delete, $"{PLANS}/{id}");
            // After deletion both reading and deleting again give the not-found message.
            Refused(HttpMethod.Get, $"{PLANS}/{id}", null, $"MediaPlan with id: {id} not found");
            Refused(HttpMethod.Delete, $"{PLANS}/{id}", null, $"MediaPlan with id: {id} not found");
        }

        [Fact]
        public void Create_and_update_refuse_a_plan_they_cannot_make()
        {
            // A plan created as Reserved is refused, since creating gives no interval.
            Refused(HttpMethod.Post, PLANS, new { name = "h14 reserved", scheduleId = 2, status = "Reserved" }, "'Interval' must not be empty.");
            // Schedule 3 is granted to no one.
            Refused(HttpMethod.Post, PLANS, new { name = "h14 schedule 3", scheduleId = 3, status = "New" }, "Incorrect ScheduleId");
            // Id 0 counts as empty.
            Refused(HttpMethod.Put, PLANS, new { id = 0, name = "h14 no id" }, "'Id' must not be empty.");
            // Another MediaBox user's covenantee does not see the plan.
            int id = CreatePlan("h14 mine");
            string name = (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["name"];
            // Reusing the exact name of an existing plan of the same user is refused.
            Refused(HttpMethod.Post, PLANS, new { name, scheduleId = 2, status = "New" }, $"MediaPlan with the name '{name}' already exists");
            // The plan exists, but the other user's key gets not found.
            Refused(HttpMethod.Put, PLANS, new { id, name = "h14 theirs" }, $"MediaPlan with id: {id} not found", "key-mediabox-2");
        }

        [Fact]
        public void The_status_changes_with_a_reserve_interval_of_1_to_72_hours()
        {
            int id = CreatePlan("h14 status");
            // 80 is outside 1 to 72.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Reserved&interval=80", null, "'Interval' must be between 1 and 72. You entered 80.");

            Assert.Equal("Reserved", (string)Ok(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Reserved&interval=12")["status"]);
            using var connection = _api.Sql.Connection();
            // The interval is stored as reserv_term.
            Assert.Equal(12, connection.QuerySingle<int?>("SELECT reserv_term FROM mp_mediaplans WHERE id = @id", new { id }));

            Assert.Equal("Agreed", (string)Ok(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Agreed")["status"]);
            // Leaving Reserved clears reserv_term back to null.
            Assert.Null(connection.QuerySingle<int?>("SELECT reserv_term FROM mp_mediaplans WHERE id = @id", new { id }));
            Assert.Equal("Agreed", (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["status"]);
        }

        [Fact]
        public void Reserving_without_an_interval_is_refused()
        {
            int id = CreatePlan("h14 reserve");
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Reserved", null, "'Interval' must not be empty.");
        }

        [Fact]
        public void Spots_are_replaced_inside_the_window_only_and_rejected_ones_come_back_with_their_reasons()
        {
            int id = CreatePlan("h14 spots");
            // The next working day after Day, so the second day's spots also land on a working-day
            // clock.
            var next_day = WorkingDay(Day.AddDays(1));
            var result = Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots?{Window(Day, next_day.AddDays(1))}", new[]
            {
                Spot(Block(Day, 10, "C00"), 7), Spot(Block(Day, 10, "C00"), 7), Spot(Block(Day, 10, "C00"), 7),
                Spot(Block(Day, 10, "C00"), 7), Spot(Block(Day, 10, "C00"), 7),   // 150 s for a 120 s block
                Spot(Block(next_day, 12, "C01"), 8),
                Spot(Block(next_day, 12, "C01"), 9),                                // MediaBox 2's item
                Spot(Block(next_day, 12, "C05"), 8),                                // no such block
                Spot(Block(next_day, 12, "C01"), 8, media_plan_id: id + 1000),
            });
            // Of nine spots, four item-7 spots of 30 s fill the 120 s C00 block and the fifth is
            // rejected. The item-8 spot in C01 is accepted, giving 5 updated. The other three are
            // rejected: item 9 is the other user's, C05 does not exist, and the plan id is wrong.
            Assert.Equal(5, result["updatedItems"].Count());
            var reasons = result["rejectedItems"].Select(x => (string)x["reasonType"]).OrderBy(x => x).ToArray();
            Assert.Equal(new[] { "BlockHasNotEnoughFreeTime", "BlockIsNotExistOrNotAllowed", "MediaItemNotFound", "WrongMediaPlanId" }, reasons);
            // Only accepted spots are stored.
            Assert.Equal(5, Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots").Count());

            // An empty list for the next day's window leaves the first day's spots as they were, items and all.
            Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots?{Window(next_day, next_day.AddDays(1))}", new object[0]);
            var spots = Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots");
            Assert.Equal(4, spots.Count());
            Assert.All(spots, x => Assert.Equal(7, (int)x["mediaItemId"]));
            // Day's spots sit at 10:00, before this window's 11:00 start.
            Assert.Empty(Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots?{Window(Day.AddHours(11), next_day)}"));

            // An end before the start is refused.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/Spots?{Window(next_day, Day)}", new object[0], "'End Time' must be greater than");
        }

        [Fact]
        public void Added_spots_join_the_others_which_keep_their_order_in_the_block()
        {
            int id = CreatePlan("h14 add");
            // Two new spots in the same 14:00 C01 block; ids are told apart by item.
            var added = Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots?{Window(Day, Day.AddDays(1))}", new[] { Spot(Block(Day, 14, "C01"), 7), Spot(Block(Day, 14, "C01"), 8) });
            int first = (int)added["updatedItems"].Single(x => (int)x["mediaItemId"] == 7)["id"];
            int second = (int)added["updatedItems"].Single(x => (int)x["mediaItemId"] == 8)["id"];
            // The second spot is put first in the block.
            Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots?{Window(Day, Day.AddDays(1))}", new[] { Spot(Block(Day, 14, "C01"), 8, second), Spot(Block(Day, 14, "C01"), 7, first) });

            // Add takes no window and keeps existing spots, adding one to 14:00 C01 and one to
            // 15:00 N00.
            var result = Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots/Add", new[] { Spot(Block(Day, 14, "C01"), 7), Spot(Block(Day, 15, "N00"), 8) });
            Assert.Empty(result["rejectedItems"]);
            Assert.Equal(4, Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots").Count());
            using var connection = _api.Sql.Connection();
            // Orders the plan's rows by block_number and keeps those at 14:00, reading their order
            // within that block.
            var order = connection.Query<(int id, DateTime date)>("SELECT id, date FROM mp_positions WHERE mediaplans_id = @id ORDER BY block_number", new { id })
                .Where(x => x.date == Day.AddHours(14)).Select(x => x.id).ToList();
            // The reordered pair keeps its order; the added spot comes after them, making three at
            // 14:00.
            Assert.Equal(new[] { second, first }, order.Take(2));
            Assert.Equal(3, order.Count);

            // Adding to a plan of another user is refused as not found.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/Spots/Add", new[] { Spot(Block(Day, 14, "C01"), 9) }, $"MediaPlan with id: {id} not found", "key-mediabox-2");
        }

        [Fact]
        public void Targets_are_the_callers_players_and_profiles_only()
        {
            int id = CreatePlan("h14 targets");
            var (player_id, profile_id) = OwnPlayerAndProfile();
            // A new plan starts with no player targets.
            Assert.Empty(Ok(HttpMethod.Get, $"{PLANS}/{id}/ToPlayerAndProfiles")["playerIds"]);

            // The repeated player id is stored once, and mediaPlanId 0 takes the plan id from the
            // route.
            var set = Ok(HttpMethod.Put, $"{PLANS}/{id}/ToPlayerAndProfiles", new { mediaPlanId = 0, playerIds = new[] { player_id, player_id }, playerProfileIds = new[] { profile_id } });
            Assert.Equal(id, (int)set["mediaPlanId"]);
            Assert.Equal(new[] { player_id }, set["playerIds"].Select(x => (int)x));

            // Player 4 and profile 5 are MediaBox 2's.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ToPlayerAndProfiles", new { playerIds = new[] { 4 } }, "Players with ids='4' not found");
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ToPlayerAndProfiles", new { playerProfileIds = new[] { 5 } }, "PlayerProfiles with ids='5' not found");
            // A body plan id that differs from the route id is refused.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ToPlayerAndProfiles", new { mediaPlanId = id + 1, playerIds = new int[0] }, $"must be equal to '{id}'");
            // The other user cannot read this plan's targets.
            Refused(HttpMethod.Get, $"{PLANS}/{id}/ToPlayerAndProfiles", null, "Mediaplan not found", "key-mediabox-2");

            var read = Ok(HttpMethod.Get, $"{PLANS}/{id}/ToPlayerAndProfiles");
            Assert.Equal(new[] { player_id }, read["playerIds"].Select(x => (int)x));
            Assert.Equal(new[] { profile_id }, read["playerProfileIds"].Select(x => (int)x));
        }

        [Fact]
        public void The_full_plan_is_created_read_and_updated_at_once()
        {
            var (player_id, profile_id) = OwnPlayerAndProfile();
            string name = "h14 full " + Guid.NewGuid().ToString("N");
            // Plan, spots and targets are sent in one body.
            var created = Ok(HttpMethod.Post, $"{PLANS}/Full", new
            {
                mediaPlan = new { name, scheduleId = 2, status = "New" },
                spots = new[] { Spot(Block(Day, 16, "C00"), 7), Spot(Block(Day, 16, "C05"), 7) },
                mediaPlanToPlayerAndProfiles = new { playerIds = new[] { player_id }, playerProfileIds = new[] { profile_id } },
            }, HttpStatusCode.Created);
            int id = (int)created["mediaPlan"]["id"];
            // The C05 spot is rejected, yet the plan is still created with the other spot, unlike
            // a foreign player, which fails the whole call.
            Assert.Single(created["spotUpdateResults"]["updatedItems"]);
            Assert.Equal("BlockIsNotExistOrNotAllowed", (string)created["spotUpdateResults"]["rejectedItems"].Single()["reasonType"]);

            // Full reading takes a window for the spots.
            var full = Ok(HttpMethod.Get, $"{PLANS}/Full/{id}?{Window(Day, Day.AddDays(1))}");
            Assert.Equal(name, (string)full["mediaPlan"]["name"]);
            int spot_id = (int)full["spots"].Single()["id"];
            Assert.Equal(new[] { player_id }, full["mediaPlanToPlayerAndProfiles"]["playerIds"].Select(x => (int)x));

            // interval=6 goes with the Reserved status. The kept spot_id switches its item to 8, a
            // new 17:00 spot of item 7 is added, and the empty playerIds clears the player while
            // the profile stays.
            var updated = Ok(HttpMethod.Put, $"{PLANS}/Full?interval=6&{Window(Day, Day.AddDays(1))}", new
            {
                mediaPlan = new { id, name = name + " v2" },
                status = "Reserved",
                spots = new[] { Spot(Block(Day, 16, "C00"), 8, spot_id), Spot(Block(Day, 17, "C00"), 7) },
                mediaPlanToPlayerAndProfiles = new { playerIds = new int[0], playerProfileIds = new[] { profile_id } },
            });
            Assert.Equal("Reserved", (string)updated["mediaPlan"]["status"]);
            Assert.Equal(name + " v2", (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["name"]);
            // The 16:00 spot now holds item 8 and the 17:00 spot item 7.
            Assert.Equal(new[] { 7, 8 }, Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots").Select(x => (int)x["mediaItemId"]).OrderBy(x => x));
            Assert.Empty(Ok(HttpMethod.Get, $"{PLANS}/{id}/ToPlayerAndProfiles")["playerIds"]);

            // A reversed window on Full reading is refused.
            Refused(HttpMethod.Get, $"{PLANS}/Full/{id}?{Window(Day.AddDays(1), Day)}", null, "'End Time' must be greater than");
        }

        [Fact]
        public void A_full_update_without_its_media_plan_is_refused()
        {
            // The mediaPlan part is required on a Full update.
            Refused(HttpMethod.Put, $"{PLANS}/Full?interval=6", new { status = "Reserved", spots = new object[0] }, "'Media Plan' must not be empty.");
        }

        [Fact]
        public void A_full_create_takes_spots_copied_from_another_plan_as_new_spots_of_its_own()
        {
            int source = CreatePlan("Copied spots source");
            // The source plan gets two spots for Day at 19:00.
            Ok(HttpMethod.Put, $"{PLANS}/{source}/Spots?{Window(Day, Day.AddDays(1))}", new[] { Spot(Block(Day, 19, "C00"), 7), Spot(Block(Day, 19, "C01"), 8) });
            // The spots are sent exactly as read from the source, with their ids and the source's
            // plan id, and none of them is rejected.
            var created = Ok(HttpMethod.Post, $"{PLANS}/Full", new
            {
                mediaPlan = new { name = "Copied spots " + Guid.NewGuid().ToString("N"), scheduleId = 2, status = "New" },
                spots = Ok(HttpMethod.Get, $"{PLANS}/{source}/Spots"),
                mediaPlanToPlayerAndProfiles = new { playerIds = new int[0], playerProfileIds = new int[0] },
            }, HttpStatusCode.Created);
            int id = (int)created["mediaPlan"]["id"];
            Assert.Empty(created["spotUpdateResults"]["rejectedItems"]);
            // The copy holds both items as spots of its own.
            Assert.Equal(new[] { 7, 8 }, Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots").Select(x => (int)x["mediaItemId"]).OrderBy(x => x));
        }

        [Fact]
        public void A_full_create_or_update_that_fails_in_one_part_leaves_nothing_behind()
        {
            string name = "h14 failed " + Guid.NewGuid().ToString("N");
            // Player 4 is the other user's, so this target fails any Full call that uses it.
            var foreign_target = new { playerIds = new[] { 4 }, playerProfileIds = new int[0] };
            Refused(HttpMethod.Post, $"{PLANS}/Full", new
            {
                mediaPlan = new { name, scheduleId = 2, status = "New" },
                spots = new[] { Spot(Block(Day, 18, "C00"), 7) },
                mediaPlanToPlayerAndProfiles = foreign_target,
            }, "Players with ids='4' not found");
            // The refused create leaves no plan, neither in the list nor in the table.
            Assert.DoesNotContain(Ok(HttpMethod.Get, PLANS), x => (string)x["name"] == name);
            using var connection = _api.Sql.Connection();
            Assert.Equal(0, connection.QuerySingle<int>("SELECT COUNT(*) FROM mp_mediaplans WHERE name = @name", new { name }));

            int id = CreatePlan("h14 kept");
            // Renaming, reserving, adding a spot and targeting the foreign player in one update.
            Refused(HttpMethod.Put, $"{PLANS}/Full?interval=6", new
            {
                mediaPlan = new { id, name },
                status = "Reserved",
                spots = new[] { Spot(Block(Day, 18, "C00"), 7) },
                mediaPlanToPlayerAndProfiles = foreign_target,
            }, "Players with ids='4' not found");
            // Name, status and spots are as before the refused update, so none of its parts was
            // kept.
            var plan = Ok(HttpMethod.Get, $"{PLANS}/{id}");
            Assert.NotEqual(name, (string)plan["name"]);
            Assert.Equal("New", (string)plan["status"]);
            Assert.Empty(Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots"));
            Assert.Equal(0, connection.QuerySingle<int>("SELECT COUNT(*) FROM mp_positions WHERE mediaplans_id = @id", new { id }));
        }

        [Fact]
        public void Player_plans_and_mp_plans_of_one_covenantee_stay_apart()
        {
            // One plan of each kind (ignoreByMediaPlaner 1: player plan, 0: mp plan) for the MediaBox covenantee 5 and
            // for the MelveNor covenantee 1, written as rows.
            string tag = Guid.NewGuid().ToString("N");
            using (var connection = _api.Sql.Connection())
            {
                // Four rows: for each covenantee (users_id equal to it), one player plan and one
                // mp plan, named by kind and tag.
                foreach (var (covenantee_id, users_id) in new[] { (5, 5), (1, 1) })
                    foreach (var ignore in new[] { true, false })
                        connection.Execute(@"INSERT INTO mp_mediaplans (users_id, tariff_scales_id, covenantees_id, schedules_id, name, begin_date, end_date,
                                modify_date, status, ignoreByMediaPlaner, mode, force_simplified_state_check_mode)
                            VALUES (@users_id, 1, @covenantee_id, 1, @name, @day, @day, @day, 1, @ignore, 1, 0)",
                            new { users_id, covenantee_id, name = $"h14 {(ignore ? "player" : "mp")} {tag}", day = DateTime.Today, ignore });
            }

            // The lists are read through their caches: wait until each shows its own new plan.
            JToken player_list = null, mp_list = null;
            // Polls both lists every 250 ms for up to 20 seconds, until each shows its new plan.
            for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(250))
            {
                player_list = Ok(HttpMethod.Get, PLANS);
                // The mp plan list is read on its own route with the other covenantee's key.
                var (_, mp_text) = Send(HttpMethod.Get, "api/v1.1/mp/MediaPlans", null, "key-melvenor");
                mp_list = JToken.Parse(mp_text);
                if (player_list.Any(x => (string)x["name"] == $"h14 player {tag}") && mp_list.Any(x => (string)x["name"] == $"h14 mp {tag}")) break;
            }
            Assert.Contains(player_list, x => (string)x["name"] == $"h14 player {tag}");
            // No other row with this tag shows up in the player list, neither covenantee 5's mp
            // plan nor covenantee 1's plans.
            Assert.DoesNotContain(player_list, x => ((string)x["name"]).EndsWith(tag) && (string)x["name"] != $"h14 player {tag}");
            Assert.Contains(mp_list, x => (string)x["name"] == $"h14 mp {tag}");
            Assert.DoesNotContain(mp_list, x => ((string)x["name"]).EndsWith(tag) && (string)x["name"] != $"h14 mp {tag}");

            // The MediaBox covenantee's mp plan is not a player plan, not even by its id.
            int mp_plan_id;
            // The id of covenantee 5's mp plan, to ask for it through the player plan routes.
            using (var connection = _api.Sql.Connection())
                mp_plan_id = connection.QuerySingle<int>("SELECT id FROM mp_mediaplans WHERE name = @name AND covenantees_id = 5", new { name = $"h14 mp {tag}" });
            Refused(HttpMethod.Get, $"{PLANS}/{mp_plan_id}", null, "not found");
            Refused(HttpMethod.Get, $"{PLANS}/{mp_plan_id}/Spots", null, "not found");
            Refused(HttpMethod.Get, $"{PLANS}/{mp_plan_id}/ToPlayerAndProfiles", null, "Mediaplan not found");
            // Names are unique within a kind only.
            Ok(HttpMethod.Post, PLANS, new { name = $"h14 mp {tag}", scheduleId = 2, status = "New" }, HttpStatusCode.Created);
        }
    }
}
