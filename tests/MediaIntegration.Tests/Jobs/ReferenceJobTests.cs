/*
 * Integration tests that check reference data served by the running program. Some tests call the
 * HTTP API through _api.Get and decode the reply with Body. Others send MediatR requests through
 * Send, each in a fresh scope. Tests that need data of their own build an OwnRows set with
 * CreateOwnRows. OwnRows inserts a user, a network, two schedules, a tariff scale and a
 * two-template grid, all tagged with one unique Key. Reads that depend on the background tick go
 * through Eventually, which polls until a condition holds, and only then assert. NextDay picks
 * future dates of the right kind so that block and cost expectations fall on the working-day or
 * weekend template.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using CommonUtils;
using Dapper;
using MediaIntegration.Application.UseCases.Configs;
using MediaIntegration.Application.UseCases.D2Common;
using MediaIntegration.Application.UseCases.DayCostInfos;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids;
using MediaIntegration.Tests.Fixtures;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIntegration.Tests.Jobs
{
    /// <summary>Reference data: mp/Networks and mp/Schedules over HTTP on the started program, and the handlers that
    /// have no route (config, blocks, blocks with used time, day costs) through IMediator of the program's services
    /// (ApiFixture.Services). Blocks come from the virtual grid that the DbCheckerBrain tick builds, here of a grid of
    /// each test's own rows (OwnRows); the rest reads rows of tests/data/jobs.sql.</summary>
    [Collection(ApiCollection.Name)]
    public class ReferenceJobTests
    {
        /// <summary>
        /// Shared by every test in the collection, so rows inserted by one test stay in the
        /// database for the others; the unique Key keeps each test's rows apart.
        /// </summary>
        private readonly ApiFixture _api;

        /// <summary>
        /// xUnit injects the collection fixture here instead of creating a new program per test
        /// class.
        /// </summary>
        public ReferenceJobTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Each call opens its own DI scope, so scoped services are not shared between requests and
        /// are disposed when the call returns.
        /// </summary>
        private BusinessActionResult<T> Send<T>(IRequest<BusinessActionResult<T>> request)
        {
            using var scope = _api.Services.CreateScope();
            // .Result blocks until the handler finishes; a failing handler surfaces as an
            // AggregateException rather than an error result.
            return scope.ServiceProvider.GetRequiredService<IMediator>().Send(request).Result;
        }

        private static (HttpStatusCode, JToken) Body(System.Net.Http.HttpResponseMessage response)
        {
            // The content is read synchronously so the tests can stay synchronous, like Send.
            var text = response.Content.ReadAsStringAsync().Result;
            // An empty body yields a null token; error bodies are JSON strings, which the tests
            // cast straight to string.
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>Asks again (the tick runs every second) until the answer satisfies the condition.</summary>
        private static T Eventually<T>(Func<T> ask, Func<T, bool> condition)
        {
            // Measures the 30-second deadline; at 250 ms per retry that is roughly 120 asks at
            // most.
            var waited = Stopwatch.StartNew();
            // The first ask happens before any sleep, so an answer that is already right costs
            // nothing. After the deadline, the last answer is returned even if it fails the
            // condition, so the caller's assertion reports the stale value instead of timing out
            // without detail.
            for (var answer = ask(); ; Thread.Sleep(250), answer = ask())
                if (condition(answer) || waited.Elapsed > TimeSpan.FromSeconds(30)) return answer;
        }

        /// <summary>A network of its own: a MelveNor user (daysLimit 10, the given allowedBlocks, play block ads :40 its
        /// own) granted one schedule on its own tariff scale, a second schedule granted to no one, and a grid from 30
        /// days ago: working days at 09 and 10 (news :00 fixed, ads :10 of 60 s, ads :40 of 90 s), weekend days at 09
        /// (news :00, ads :20 of 30 s).</summary>
        private class OwnRows
        {
            // Properties, which Dapper reads as parameters.
            public int UsersId { get; } public int CovenanteeId { get; } public int UserId { get; } public int NetworkId { get; }
            /// <summary>
            /// Identity values set once in the constructor; the getters also serve as Dapper
            /// parameters when the whole object is passed as "this".
            /// </summary>
            public int ScheduleId { get; } public int OtherScheduleId { get; } public int TariffScaleId { get; } public int GridId { get; }
            public int WorkingDayId { get; } public int WorkingClockId { get; } public int Ads40Id { get; }
            /// <summary>
            /// Used as login, covenantee name, network and schedule name, and apiKey, so the HTTP
            /// tests can authenticate with it and tests never collide.
            /// </summary>
            public string Key { get; } = "ref-" + Guid.NewGuid().ToString("N");
            /// <summary>
            /// Thirty days ago at 07:00; the Schedules test expects exactly this value back as
            /// lastChanged, since it is the network's newest grid change.
            /// </summary>
            public DateTime GridLastChanged { get; } = DateTime.Today.AddDays(-30).AddHours(7);

            /// <summary>
            /// All inserts run in order on the caller's connection, and later statements bind ids
            /// set by earlier ones through "this". Reordering the assignments would bind a property
            /// that is still 0; for example, the covenantee insert reads UsersId.
            /// </summary>
            public OwnRows(Microsoft.Data.SqlClient.SqlConnection c, string allowed_blocks)
            {
                // The appended SCOPE_IDENTITY select returns the new identity in the same round
                // trip; QuerySingle throws unless exactly one row comes back.
                int Insert(string sql, object values = null) => c.QuerySingle<int>(sql + "; SELECT CAST(SCOPE_IDENTITY() AS int)", values);
                UsersId = Insert("INSERT INTO USERS (Login, password) VALUES (@Key, 'pw')", this);
                CovenanteeId = Insert("INSERT INTO mp_covenantees (users_id, name) VALUES (@UsersId, @Key)", this);
                NetworkId = Insert("INSERT INTO NETWORKS (name, location) VALUES (@Key, 'ref')", this);
                ScheduleId = Insert("INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES (@Key, '/ref', 0, 0, @NetworkId, 0)", this);
                // Same network but never granted to the user; the tests use it to check the
                // "invalid for user" errors.
                OtherScheduleId = Insert("INSERT INTO SCHEDULES (name, path, manual_load, disabled, network_id, rotate_music) VALUES (@Key + ' 2', '/ref-2', 0, 0, @NetworkId, 0)", this);
                // The day-cost test reads this scale back as TariffScaleType.PerSecond, with its
                // costs multiplied by spot_duration.
                TariffScaleId = Insert("INSERT INTO mp_tariff_scales (schedules_id, begin_date, type, max_persent, exchange, network_id, name, default_scale, hide) " +
                    "VALUES (@ScheduleId, '2020-01-01', 0, 20, 0, @NetworkId, 'ref per second', 1, 0)", this);
                // daysLimit 10 drives the clamp assertions; the allowed_blocks argument becomes
                // the allowedBlocks string in configJson.
                UserId = Insert("INSERT INTO ApiUsers (name, type, apiKey, details, covenanteeId, networkId, configJson, deleted) VALUES (@Key, 1, @Key, 'ref', @CovenanteeId, @NetworkId, " +
                    "@config, 0)", new { Key, CovenanteeId, NetworkId, config = "{\"apiConfig\":{\"daysLimit\":10},\"allowedBlocks\":\"" + allowed_blocks + "\"}" });
                // The only grant: user, ScheduleId and TariffScaleId. This is why OtherScheduleId
                // is refused and why day costs come from this scale.
                c.Execute("INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (@UserId, @ScheduleId, @TariffScaleId)", this);

                // b_time and dur are milliseconds from the hour start, as the block test confirms
                // (2400000 gives :40, 90000 gives FullTimeMs 90000). The BF_NOLATE flag is what
                // the test expects as FixedStartTime true on the news block.
                int news = Insert("INSERT INTO PLAY_BLOCKS (b_time, dur, type, name, blk_data) VALUES (0, 120000, 2, 'ref news :00', '<root><Flags>BF_NOLATE</Flags></root>')");
                int ads10 = Insert("INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (600000, 60000, 1, 'ref ads :10')");
                Ads40Id = Insert("INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (2400000, 90000, 1, 'ref ads :40')");
                // Ties ads :40 to the user; with allowedBlocks OnlyExplicitly, this is the only
                // block returned.
                c.Execute("INSERT INTO ApiUsers_PlayBlocks (api_user_id, play_block_id) VALUES (@UserId, @Ads40Id)", this);
                int ads20 = Insert("INSERT INTO PLAY_BLOCKS (b_time, dur, type, name) VALUES (1200000, 30000, 1, 'ref weekend ads :20')");
                // The grid starts 30 days back, so it covers the whole window from minus 10 to
                // plus 10 days that the clamp test expects.
                GridId = Insert("INSERT INTO GRIDS (name, bdate, last_changed_dt, network_id) VALUES (@Key, @bdate, @GridLastChanged, @NetworkId)",
                    new { Key, bdate = DateTime.Today.AddDays(-30), GridLastChanged, NetworkId });
                // The day row with week_day 8 carries the working clock and the row with 9 the
                // weekend clock, matching the blocks seen on working and weekend dates.
                WorkingDayId = Insert("INSERT INTO GRID_DAYS (grid_id, week_day) VALUES (@GridId, 8)", this);
                int weekend = Insert("INSERT INTO GRID_DAYS (grid_id, week_day) VALUES (@GridId, 9)", this);
                WorkingClockId = Insert("INSERT INTO GRID_CLOCKS (name, network_id) VALUES ('ref working', @NetworkId)", this);
                int weekend_clock = Insert("INSERT INTO GRID_CLOCKS (name, network_id) VALUES ('ref weekend', @NetworkId)", this);
                // The news block is shared by both clocks; the working clock has three blocks and
                // the weekend clock two.
                c.Execute("INSERT INTO GRID_BLOCKS (clock_id, play_block_id) VALUES (@clock, @block)", new[]
                {
                    new { clock = WorkingClockId, block = news }, new { clock = WorkingClockId, block = ads10 }, new { clock = WorkingClockId, block = Ads40Id },
                    new { clock = weekend_clock, block = news }, new { clock = weekend_clock, block = ads20 },
                });
                // Working clock at hours 9 and 10, weekend clock at 9: six blocks per working day
                // (2 × 3) and two per weekend day.
                c.Execute("INSERT INTO GRID_CLOCK_POS (day_id, clock_id, hour_num) VALUES (@day, @clock, @hour)", new[]
                {
                    new { day = WorkingDayId, clock = WorkingClockId, hour = 9 }, new { day = WorkingDayId, clock = WorkingClockId, hour = 10 },
                    new { day = weekend, clock = weekend_clock, hour = 9 },
                });
            }
        }

        /// <summary>
        /// The connection is disposed once the constructor returns; the rows stay committed for the
        /// program to read.
        /// </summary>
        private OwnRows CreateOwnRows(string allowed_blocks = "AllMedia")
        {
            using var connection = _api.Sql.Connection();
            return new OwnRows(connection, allowed_blocks);
        }

        /// <summary>The first working (or weekend) day after today, or after that many days from today.</summary>
        private static DateTime NextDay(bool working, int after = 0)
        {
            // Starts one day after today plus after, so the result is never today. This keeps it
            // inside the used-time and day-cost windows, which start today.
            var day = DateTime.Today.AddDays(after + 1);
            while ((day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday) == working) day = day.AddDays(1);
            return day;
        }

        /// <summary>
        /// Polls GetBlocksCommand until the given condition holds, because the virtual grid only
        /// appears after a tick has read the new rows.
        /// </summary>
        private List<BlockInfo> Blocks(OwnRows rows, DateTime from, DateTime to, Func<List<BlockInfo>, bool> until) =>
            Eventually(() => Send(new GetBlocksCommand(rows.UserId, rows.ScheduleId, from, to)).Result.ToList(), until);

        // ------------------------------------------------------------------ mp/Networks, mp/Schedules (HTTP)

        [Fact]
        public void Networks_answer_the_callers_network_in_every_version()
        {
            // Each key belongs to a different API version, and all three map to network 1 of
            // jobs.sql.
            foreach (var (version, key) in new[] { ("v1", "key-melvenor"), ("v1.1", "key-jalvolin"), ("v1.1-mb", "key-mediabox") })
            {
                var (status, body) = Body(_api.Get($"api/{version}/mp/Networks", key));
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Equal(JToken.Parse("[{\"id\":1,\"name\":\"Radio One\",\"location\":\"Capital\"}]"), body, JToken.EqualityComparer);
            }

            // A user with no network gets a public error.
            string key_without_network = "ref-" + Guid.NewGuid().ToString("N");
            // networkId NULL is the case under test; covenanteeId 1 is only there to fill the row.
            using (var connection = _api.Sql.Connection())
                connection.Execute("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId, networkId, deleted) VALUES (@key, 1, @key, 1, NULL, 0)", new { key = key_without_network });
            var (error_status, error) = Body(_api.Get("api/v1.1/mp/Networks", key_without_network));
            Assert.Equal(HttpStatusCode.BadRequest, error_status);
            Assert.Equal("Failed to get user's network_id", (string)error);
        }

        [Fact]
        public void Schedules_answer_the_granted_schedules_of_the_callers_network_with_the_VAT_setting()
        {
            // Uses AllMedia by default; the request passes the new network id with the new user's
            // key.
            var rows = CreateOwnRows();
            var (status, body) = Body(_api.Get($"api/v1.1/mp/Schedules?network_id={rows.NetworkId}", rows.Key));
            Assert.Equal(HttpStatusCode.OK, status);
            // Only the granted one of the network's two schedules; no mp_settings rows: VAT off at 20. The stamp is the
            // network's newest grid change.
            var schedule = Assert.Single(body);
            Assert.Equal(rows.ScheduleId, (int)schedule["id"]);
            Assert.Equal(rows.NetworkId, (int)schedule["networkId"]);
            Assert.Equal(rows.Key, (string)schedule["name"]);
            Assert.Equal("WithoutVat", (string)schedule["costType"]);
            Assert.Equal(20m, (decimal)schedule["vatValue"]);
            Assert.Equal(rows.GridLastChanged, (DateTime)schedule["lastChanged"]);

            // JalvoLin is granted schedule 1 of network 1 only, MediaBox schedules 1 and 2 (in 1.1-mb).
            Assert.Equal(new[] { 1 }, Body(_api.Get("api/v1/mp/Schedules?network_id=1", "key-jalvolin")).Item2.Select(x => (int)x["id"]));
            // Only the v1.1-mb MediaBox user sees both schedules of network 1.
            Assert.Equal(new[] { 1, 2 }, Body(_api.Get("api/v1.1-mb/mp/Schedules?network_id=1", "key-mediabox")).Item2.Select(x => (int)x["id"]));
        }

        [Fact]
        public void Schedules_of_another_network_or_of_no_network_id_are_refused()
        {
            // key-melvenor is tied to network 1, so asking for network 2 is refused by the access
            // check.
            var (status, body) = Body(_api.Get("api/v1.1/mp/Schedules?network_id=2", "key-melvenor"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("Access to network with id='2' denied", (string)body);

            (status, body) = Body(_api.Get("api/v1.1/mp/Schedules?network_id=0", "key-melvenor"));
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal("'Network Id' must not be empty.", (string)body);

            Assert.Equal(HttpStatusCode.BadRequest, _api.Get("api/v1.1/mp/Schedules", "key-melvenor").StatusCode);
        }

        // ------------------------------------------------------------------ GetConfigCommand

        [Fact]
        public void Config_is_the_users_configJson_with_the_defaults_for_what_it_leaves_out()
        {
            // User 2 sets some values in its configJson; the others come from defaults.
            var jalvolin = Send(new GetConfigCommand(2));
            Assert.Null(jalvolin.Error);
            Assert.Equal(30, jalvolin.Result.DaysLimit);
            Assert.Equal(48, jalvolin.Result.ReserveIntervalLimit);
            Assert.Equal(MediaPlanPermission.New | MediaPlanPermission.Agreed | MediaPlanPermission.Reserved, jalvolin.Result.Permissions.CreateMediaPlan);
            var all = MediaPlanPermission.New | MediaPlanPermission.Agreed | MediaPlanPermission.Reserved | MediaPlanPermission.Approved |
                      MediaPlanPermission.OnAir | MediaPlanPermission.Blocked | MediaPlanPermission.Closed;
            Assert.Equal(all, jalvolin.Result.Permissions.ModifyMediaPlanSpots);

            // "apiConfig": {} gives every default.
            var defaults = Send(new GetConfigCommand(6)).Result;
            // Defaults: daysLimit 180, ReserveIntervalLimit 24 and every permission flag for
            // creating a plan.
            Assert.Equal((180, 24, all), (defaults.DaysLimit, defaults.ReserveIntervalLimit, defaults.Permissions.CreateMediaPlan));
            // Every MediaPlanStatus maps to the full flag set when nothing is configured.
            Assert.All(Enum.GetValues<MediaPlanStatus>(), status => Assert.Equal(all, defaults.Permissions.ChangeMediaPlanStatusMap[status]));
        }

        [Fact]
        public void Config_of_a_user_without_one_or_of_no_id_is_an_error()
        {
            // key-none has configJson NULL; 99 is no user.
            Assert.Equal("Failed get Api User Configuration with id: 3", Send(new GetConfigCommand(3)).Error);
            // A missing user gives the same message as a NULL configJson.
            Assert.Equal("Failed get Api User Configuration with id: 99", Send(new GetConfigCommand(99)).Error);
            // An id of 0 fails validation before any lookup.
            Assert.Equal("'Api Client Id' must not be empty.", Send(new GetConfigCommand(0)).Error);
        }

        // ------------------------------------------------------------------ GetBlocksCommand

        [Fact]
        public void Blocks_come_from_the_virtual_grid_of_the_networks_grid_rows_by_day_template()
        {
            var rows = CreateOwnRows();
            // Both dates lie in the future, within daysLimit 10.
            var working = NextDay(working: true);
            var weekend = NextDay(working: false);

            // Count > 0 is enough, since a built grid yields all six blocks of a working day at
            // once.
            var blocks = Blocks(rows, working, working.AddDays(1), x => x.Count > 0);
            // Sorted by id: hour, then type (C before N) and the position of that type in the hour.
            string day = $"{working:yyyy.MM.dd}";
            // The id is the date, the two-digit hour, C or N, and the index of that type within
            // the hour. At 09, ads :10 is C00, ads :40 is C01 and news is N00.
            Assert.Equal(new[] { $"{day}_09_C00", $"{day}_09_C01", $"{day}_09_N00", $"{day}_10_C00", $"{day}_10_C01", $"{day}_10_N00" }, blocks.Select(x => x.Id));
            var ads40 = blocks[1];
            // FreeTimeMs equals FullTimeMs because no plan uses this block.
            Assert.Equal(("ref ads :40", BlockMediaType.Commercials, working.AddHours(9).AddMinutes(40), 90000, 90000, false),
                (ads40.Name, ads40.Type, ads40.StartDateTime, ads40.FullTimeMs, ads40.FreeTimeMs, ads40.FixedStartTime));
            Assert.True(blocks[2].FixedStartTime);

            blocks = Blocks(rows, weekend, weekend.AddDays(1), x => x.Count > 0);
            Assert.Equal(new[] { $"{weekend:yyyy.MM.dd}_09_C00", $"{weekend:yyyy.MM.dd}_09_N00" }, blocks.Select(x => x.Id));
            Assert.Equal(("ref weekend ads :20", weekend.AddHours(9).AddMinutes(20), 30000), (blocks[0].Name, blocks[0].StartDateTime, blocks[0].FullTimeMs));

            // Blocks that overlap the interval, to the minute: 09:30 to 10:05 catches ads :40 at 09 and news :00 at 10.
            blocks = Send(new GetBlocksCommand(rows.UserId, rows.ScheduleId, working.AddHours(9.5), working.AddHours(10).AddMinutes(5))).Result.ToList();
            // No polling is needed: the grid was already seen above. The 09:30–10:05 window skips
            // ads :10 at 09 (ends 09:11) and both ad blocks at 10 (start 10:10 and later).
            Assert.Equal(new[] { $"{day}_09_C01", $"{day}_10_N00" }, blocks.Select(x => x.Id));
        }

        [Fact]
        public void Blocks_follow_a_change_of_the_grid_rows_on_the_next_tick()
        {
            var rows = CreateOwnRows();
            var working = NextDay(working: true);
            // Waits for the original six blocks first, so the later nine can only come from a
            // rebuild after the edit.
            Blocks(rows, working, working.AddDays(1), x => x.Count == 6);

            using (var connection = _api.Sql.Connection())
            {
                // Changes ads :40 in place; every C01 block should pick up the new name and
                // duration.
                connection.Execute("UPDATE PLAY_BLOCKS SET dur = 100000, name = 'ref ads :40 longer' WHERE id = @Ads40Id", rows);
                // Adds hour 11 to the working day, giving three more blocks: 9 in total.
                connection.Execute("INSERT INTO GRID_CLOCK_POS (day_id, clock_id, hour_num) VALUES (@WorkingDayId, @WorkingClockId, 11)", rows);
            }

            var blocks = Blocks(rows, working, working.AddDays(1), x => x.Count == 9);
            Assert.Equal(9, blocks.Count);
            Assert.All(blocks.Where(x => x.Id.EndsWith("C01")), x => Assert.Equal(("ref ads :40 longer", 100000), (x.Name, x.FullTimeMs)));
            // ads :10 in the new hour starts at 11:10.
            Assert.Equal(working.AddHours(11).AddMinutes(10), blocks.Single(x => x.Id == $"{working:yyyy.MM.dd}_11_C00").StartDateTime);
        }

        [Fact]
        public void Blocks_are_clamped_to_the_days_limit_and_need_a_granted_schedule_and_ordered_dates()
        {
            var rows = CreateOwnRows();
            // daysLimit 10: from 10 days back to 10 days ahead (exclusive), whatever is asked.
            var blocks = Blocks(rows, DateTime.Today.AddDays(-100), DateTime.Today.AddDays(100), x => x.Count > 0);
            Assert.Equal(DateTime.Today.AddDays(-10), blocks.Min(x => x.StartDateTime).Date);
            Assert.Equal(DateTime.Today.AddDays(9), blocks.Max(x => x.StartDateTime).Date);

            Assert.Equal($"Schedule with id='{rows.OtherScheduleId}' is invalid for user with id='{rows.UserId}'",
                Send(new GetBlocksCommand(rows.UserId, rows.OtherScheduleId, DateTime.Today, DateTime.Today.AddDays(1))).Error);
            // Schedule 1 of network 1 is granted to the MelveNor user, not to this one.
            Assert.Equal($"Schedule with id='1' is invalid for user with id='{rows.UserId}'",
                Send(new GetBlocksCommand(rows.UserId, 1, DateTime.Today, DateTime.Today.AddDays(1))).Error);
            // Dates in reverse order fail validation.
            Assert.StartsWith("'End Date' must be greater than or equal to",
                Send(new GetBlocksCommand(rows.UserId, rows.ScheduleId, DateTime.Today.AddDays(1), DateTime.Today)).Error);
        }

        [Fact]
        public void Blocks_are_those_the_users_allowedBlocks_admit()
        {
            // OnlyExplicitly: the user's own play blocks (ads :40) only; AllMedia above gives news and ads.
            var rows = CreateOwnRows("OnlyExplicitly");
            // A working day, so the 09 and 10 hours both carry ads :40.
            var working = NextDay(working: true);
            var blocks = Blocks(rows, working, working.AddDays(1), x => x.Count > 0);
            Assert.Equal(new[] { $"{working:yyyy.MM.dd}_09_C01", $"{working:yyyy.MM.dd}_10_C01" }, blocks.Select(x => x.Id));
        }

        // ------------------------------------------------------------------ the expanded network cache (refreshed by the tick)

        [Fact]
        public void The_expanded_network_follows_an_edit_of_the_networks_own_row()
        {
            var rows = CreateOwnRows();
            // Resolved from the root provider, so the same cache instance is read before and after
            // the rename.
            var cache = _api.Services.GetRequiredService<NetworkExpandedCache>();
            // The new network is already cached when the first read happens.
            Assert.Equal(rows.Key, cache.GetAsync(rows.NetworkId).Result.Name);

            string name = rows.Key + " renamed";
            using (var connection = _api.Sql.Connection())
                connection.Execute("UPDATE NETWORKS SET name = @name WHERE id = @NetworkId", new { name, rows.NetworkId });
            // The rename only shows after a refresh, hence the poll.
            Assert.Equal(name, Eventually(() => cache.GetAsync(rows.NetworkId).Result.Name, x => x == name));
        }

        // ------------------------------------------------------------------ GetBlocksWithUsedTimeCommand

        [Fact]
        public void Blocks_with_used_time_take_off_the_runtime_of_the_plans_spots()
        {
            // Uses the working day's 09 ads :10 block, full time 60000 ms.
            var rows = CreateOwnRows();
            var working = NextDay(working: true);
            using (var connection = _api.Sql.Connection())
            {
                // A plan (ignoreByMediaPlaner 0) with a 25 s spot of its own duration (type 2, no PH) in ads :10 at 09;
                // a player plan (1) in the same block does not count.
                foreach (int ignore in new[] { 0, 1 })
                {
                    // Two plans on the same day differ only in ignoreByMediaPlaner; only the one
                    // with 0 should reduce free time.
                    int plan = connection.QuerySingle<int>("INSERT INTO mp_mediaplans (users_id, tariff_scales_id, covenantees_id, schedules_id, name, begin_date, end_date, " +
                        "modify_date, status, network_id, ignoreByMediaPlaner, mode, force_simplified_state_check_mode) " +
                        "VALUES (@UsersId, @TariffScaleId, @CovenanteeId, @ScheduleId, 'ref plan', @day, @day, @day, 0, @NetworkId, @ignore, 0, 0); SELECT CAST(SCOPE_IDENTITY() AS int)",
                        new { rows.UsersId, rows.TariffScaleId, rows.CovenanteeId, rows.ScheduleId, rows.NetworkId, day = working, ignore });
                    // The position time 09:10 places the spot in ads :10 at 09.
                    connection.Execute("INSERT INTO mp_positions (mediaplans_id, users_id, date, block_number, plan_number, version, type, position, placementMethod, sort_position) " +
                        "VALUES (@plan, @UsersId, @time, 2, 1, 0, 1, 0, 0, 0)", new { plan, rows.UsersId, time = working.AddHours(9).AddMinutes(10) });
                    // ph_id NULL with duration 25000: the spot's runtime comes from this row.
                    connection.Execute("INSERT INTO mp_phonograms (ph_id, mediaplan_id, covenantee_id, plan_number, type, duration) VALUES (NULL, @plan, @CovenanteeId, 1, 2, 25000)",
                        new { plan, rows.CovenanteeId });
                }
            }

            // Waits until some block shows used time, because the used-time grid is rebuilt by its
            // own tick.
            var blocks = Eventually(() => Send(new GetBlocksWithUsedTimeCommand(rows.UserId, rows.ScheduleId, working, working.AddDays(1))).Result.ToList(),
                x => x.Any(b => b.FreeTimeMs != b.FullTimeMs));
            Assert.Equal(6, blocks.Count);
            // 60000 − 25000 = 35000. If the ignored plan were counted as well, it would be 10000.
            Assert.Equal((60000, 35000), (blocks[0].FullTimeMs, blocks[0].FreeTimeMs));
            // The other five blocks have no spots, so their free time equals their full time.
            Assert.All(blocks.Skip(1), x => Assert.Equal(x.FullTimeMs, x.FreeTimeMs));
            // The plain blocks leave the plans out.
            Assert.Equal(60000, Send(new GetBlocksCommand(rows.UserId, rows.ScheduleId, working, working.AddDays(1))).Result.First().FreeTimeMs);
        }

        [Fact]
        public void Blocks_with_used_time_start_today_and_need_a_granted_schedule()
        {
            var rows = CreateOwnRows();
            // The used-time grid is rebuilt by its own tick, after the plain one.
            var blocks = Eventually(() => Send(new GetBlocksWithUsedTimeCommand(rows.UserId, rows.ScheduleId, DateTime.Today.AddDays(-5), DateTime.Today.AddDays(100))).Result.ToList(),
                x => x.Count > 0);
            // The window is today to today + daysLimit: days before today give nothing.
            Assert.Empty(Send(new GetBlocksWithUsedTimeCommand(rows.UserId, rows.ScheduleId, DateTime.Today.AddDays(-5), DateTime.Today.AddDays(-1))).Result);
            // Although −5 days was asked, the earliest block is today; the latest is today plus 9,
            // because the window is ten days.
            Assert.Equal(DateTime.Today, blocks.Min(x => x.StartDateTime).Date);
            Assert.Equal(DateTime.Today.AddDays(9), blocks.Max(x => x.StartDateTime).Date);

            // The ungranted schedule is refused here too, with the same message as for plain
            // blocks.
            Assert.Equal($"Schedule with id='{rows.OtherScheduleId}' is invalid for user with id='{rows.UserId}'",
                Send(new GetBlocksWithUsedTimeCommand(rows.UserId, rows.OtherScheduleId, DateTime.Today, DateTime.Today.AddDays(1))).Error);
        }

        // ------------------------------------------------------------------ GetDayCostInfosCommand

        [Fact]
        public void Day_costs_come_from_the_grants_tariff_scale_by_day_and_hour()
        {
            var rows = CreateOwnRows();
            var working = NextDay(working: true);
            var weekend = NextDay(working: false);
            // after is the number of days to working, so special is the first working day after
            // working. For example, Monday gives Tuesday and Wednesday; Friday gives Monday and
            // Tuesday. Both stay within seven days.
            var special = NextDay(working: true, after: (working - DateTime.Today).Days);
            using (var connection = _api.Sql.Connection())
                connection.Execute("INSERT INTO mp_base_costs (tariff_scales_id, date, day, cost, hour, show_type, tariff_type, spot_duration) " +
                    "VALUES (@scale, @date, @day, @cost, @hour, @show, 0, 30)", new[]
                    {
                        new { scale = rows.TariffScaleId, date = (DateTime?)null, day = 0, cost = 2.0m, hour = 18, show = 3 },   // working day 18
                        new { scale = rows.TariffScaleId, date = (DateTime?)null, day = 0, cost = 3.0m, hour = 9, show = 3 },    // working day 09
                        new { scale = rows.TariffScaleId, date = (DateTime?)null, day = 0, cost = 9.0m, hour = 10, show = 0 },   // show_type 0: left out
                        new { scale = rows.TariffScaleId, date = (DateTime?)null, day = 1, cost = 1.0m, hour = 9, show = 3 },    // weekend 09
                        new { scale = rows.TariffScaleId, date = (DateTime?)special, day = 9, cost = 5.0m, hour = 12, show = 3 }, // that date only
                    });

            // Today to today plus 7 inclusive is eight dates; the dictionary keyed by Date would
            // throw on a duplicate day.
            var days = Send(new GetDayCostInfosCommand(rows.UserId, rows.ScheduleId, DateTime.Today, DateTime.Today.AddDays(7))).Result.ToDictionary(x => x.Date);
            Assert.Equal(8, days.Count);
            // Per second: cost * spot duration; hours sorted.
            Assert.Equal(new[] { (9, 90m), (18, 60m) }, days[working].HourCosts.Select(x => (x.Hour, x.Cost)));
            Assert.Equal((30, TariffScaleType.PerSecond), (days[working].HourCosts[0].SpotDuration, days[working].HourCosts[0].TariffType));
            Assert.Equal(new[] { (9, 30m) }, days[weekend].HourCosts.Select(x => (x.Hour, x.Cost)));
            // The dated row replaces the working-day template on that date: only hour 12 at 5 × 30
            // = 150.
            Assert.Equal(new[] { (12, 150m) }, days[special].HourCosts.Select(x => (x.Hour, x.Cost)));
            Assert.Empty(days[working].StepTariffications);

            // Scale 2 (schedule 2 of the MelveNor user): for placement, the cost as it is, with the scale's step tariffs.
            var day = Assert.Single(Send(new GetDayCostInfosCommand(1, 2, working, working)).Result);
            // ForPlacement keeps the stored cost without multiplying, and the spot duration is 0
            // here.
            Assert.Equal(new[] { (8, 100m, 0), (12, 150m, 0) }, day.HourCosts.Select(x => (x.Hour, x.Cost, x.SpotDuration)));
            Assert.Equal(TariffScaleType.ForPlacement, day.HourCosts[0].TariffType);
            // The step tariffs come from scale 2's rows in jobs.sql; the test scale has none.
            Assert.Equal(new[] { (0m, 15m, 0.6m), (16m, 30m, 1m), (31m, 60m, 1.8m) }, day.StepTariffications.Select(x => (x.MinDuration, x.MaxDuration, x.Ratio)));
        }

        [Fact]
        public void Day_costs_run_from_today_to_the_days_limit_and_need_a_granted_schedule_and_ordered_dates()
        {
            // JalvoLin: daysLimit 30.
            var days = Send(new GetDayCostInfosCommand(2, 1, DateTime.Today.AddDays(-5), DateTime.Today.AddDays(100))).Result.ToList();
            // From −5 days, clamped to today, up to +100, clamped to today plus 30: inclusive,
            // that is 31 days.
            Assert.Equal(31, days.Count);
            Assert.Equal((DateTime.Today, DateTime.Today.AddDays(30)), (days[0].Date, days[^1].Date));

            // User 2 is not granted schedule 2; the message text is asserted exactly as the
            // handler returns it.
            Assert.Equal("Schedule with id '2' id not assign to user", Send(new GetDayCostInfosCommand(2, 2, DateTime.Today, DateTime.Today)).Error);
            // key-none has no grants.
            Assert.Equal("Failed to get user's schedules", Send(new GetDayCostInfosCommand(3, 1, DateTime.Today, DateTime.Today)).Error);
            // Reversed dates fail validation, as they do for blocks.
            Assert.StartsWith("'End Date' must be greater than or equal to",
                Send(new GetDayCostInfosCommand(2, 1, DateTime.Today.AddDays(1), DateTime.Today)).Error);
        }
    }
}
