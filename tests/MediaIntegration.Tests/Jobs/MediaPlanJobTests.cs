/*
 * Integration tests that drive the started program's media-plan endpoints over HTTP with per-user
 * API keys, then check the outcome directly in SQL Server through Dapper. Send, Ok and Refused
 * wrap _api.Send and assert the status code, plus a message fragment for refusals. CreatePlan, Sql
 * and Execute make plans and read or seed rows. Several tests go past HTTP into services from
 * ApiFixture.Services and poll, with a 30 s limit, until a cache picks up a database change. Plans
 * get unique names from NewName so tests in the shared collection do not trip the duplicate-name
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.UseCases.MediaPlans;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using MediaIntegration.Infrastructure.Services.Brains;
using MediaIntegration.Tests.Fixtures;
using MediatR;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MediaIntegration.Tests.Jobs
{
    /// <summary>Media plans (mp, 1.0/1.1) and play history of the MelveNor and JalvoLin users, over HTTP on the started
    /// program (ApiFixture). Each test makes its own plans on schedule 1 (scale 1, per second: working days 08 3.00, 12 2.00,
    /// 18 4.00, weekends 12 1.00; working-day clock: N00 news :00, C00 ads :15 of 120 s, C01 ads :45; weekend C00 ads :30).
    /// Items of MelveNor: 1 (30 s), 2 (15 s), 3; of JalvoLin: 6 (30 s).</summary>
    [Collection(ApiCollection.Name)]
    public class MediaPlanJobTests
    {
        /// <summary>
        /// The key chosen decides the user, and with it the covenantee, the schedules and the
        /// status map. Under STRICT a New plan can only go to Agreed, as the status test shows.
        /// </summary>
        private const string MELVENOR = "key-melvenor", JALVOLIN = "key-jalvolin", STRICT = "key-melvenor-strict";
        /// <summary>
        /// Base route of the v1 plan endpoints; v1.1 routes are written out where a test checks
        /// that version.
        /// </summary>
        private const string PLANS = "api/v1/mp/MediaPlans";

        // A working day inside JalvoLin's 30 days, away from 31 December's clock, and the Saturday before it.
        private static readonly DateTime Day = WorkingDay(DateTime.Today.AddDays(9));
        /// <summary>
        /// Looks from today+2 to today+15 for the first Saturday that is not month 12, day 31.
        /// Fourteen consecutive days hold two Saturdays and at most one can be that day, so First
        /// always finds one.
        /// </summary>
        private static readonly DateTime Saturday = Enumerable.Range(2, 14).Select(i => DateTime.Today.AddDays(i))
            .First(x => x.DayOfWeek == DayOfWeek.Saturday && !(x.Month == 12 && x.Day == 31));

        /// <summary>
        /// Shared collection fixture; the tests use its Send wrapper, its Sql helper and connection
        /// string, and its Services provider.
        /// </summary>
        private readonly ApiFixture _api;

        public MediaPlanJobTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Steps forward one day at a time past Saturdays, Sundays and month 12, day 31. A Saturday
        /// becomes the next Monday. A Friday on month 12, day 31 also moves three days, to the
        /// Monday.
        /// </summary>
        private static DateTime WorkingDay(DateTime day)
        {
            while (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday || (day.Month == 12 && day.Day == 31))
                day = day.AddDays(1);
            return day;
        }

        /// <summary>
        /// Builds the block id the spot endpoints parse: the dotted date, a zero-padded hour and
        /// the block code. For example, hour 8 with "C00" gives "&lt;day as yyyy.MM.dd&gt;_08_C00".
        /// </summary>
        private static string Block(DateTime day, int hour, string block) => $"{day:yyyy.MM.dd}_{hour:00}_{block}";

        /// <summary>
        /// Anonymous body of one spot in the camelCase shape the API reads. New spots here keep id
        /// 0 and mediaPlanId 0. A mediaPlanId other than the route's plan comes back rejected as
        /// WrongMediaPlanId.
        /// </summary>
        private static object Spot(string block_id, int media_item_id, int id = 0, int media_plan_id = 0) =>
            new { id, mediaPlanId = media_plan_id, blockId = block_id, mediaItemId = media_item_id };

        /// <summary>
        /// Defaults to the MelveNor key, so tests pass key only for other users.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string uri, object body = null, string key = MELVENOR) => _api.Send(method, uri, key, body);

        /// <summary>
        /// Asserts the exact status, 200 unless expected says otherwise, with method, uri and body
        /// in the failure text. It then parses the body as JSON, or returns null when the body is
        /// empty. .Result blocks the test thread on the read.
        /// </summary>
        private JToken Ok(HttpMethod method, string uri, object body = null, string key = MELVENOR, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var response = Send(method, uri, body, key);
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == expected, $"{method} {uri}: {response.StatusCode} {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// Expects 400 and checks that the raw body contains message as a substring, so a fragment
        /// such as "already exists" is enough.
        /// </summary>
        private void Refused(HttpMethod method, string uri, object body, string message, string key = MELVENOR)
        {
            var response = Send(method, uri, body, key);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Appends a 32-hex-digit Guid so names differ across tests and runs, because creating a
        /// plan with an existing name is refused.
        /// </summary>
        private static string NewName(string name) => $"h12 {name} {Guid.NewGuid():N}";

        /// <summary>
        /// Creates a plan, asserts 201 and returns its id. For Reserved it adds interval=1, since a
        /// reserve without an interval is refused.
        /// </summary>
        private int CreatePlan(string name, string key = MELVENOR, int schedule_id = 1, string status = "New") =>
            (int)Ok(HttpMethod.Post, status == "Reserved" ? PLANS + "?interval=1" : PLANS, new { name = NewName(name), scheduleId = schedule_id, status }, key,
                HttpStatusCode.Created)["id"];

        /// <summary>
        /// Opens a new connection for each call. Dapper's QuerySingle throws on zero or several
        /// rows, which fails the test.
        /// </summary>
        private T Sql<T>(string sql, object values = null)
        {
            using var connection = _api.Sql.Connection();
            return connection.QuerySingle<T>(sql, values);
        }

        /// <summary>
        /// Same per-call connection for statements whose result is not read; used to seed rows that
        /// no endpoint writes.
        /// </summary>
        private void Execute(string sql, object values = null)
        {
            using var connection = _api.Sql.Connection();
            connection.Execute(sql, values);
        }

        [Fact]
        public void A_plan_is_created_read_listed_renamed_and_deleted_with_its_spots()
        {
            string name = NewName("plan");
            // Created through v1.1 to check that version's Location header; the reads that follow
            // use v1.
            var response = Send(HttpMethod.Post, "api/v1.1/mp/MediaPlans", new { name, scheduleId = 1, status = "New" });
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            int id = (int)JToken.Parse(response.Content.ReadAsStringAsync().Result)["id"];
            Assert.Equal($"/api/v1.1/mp/MediaPlans/{id}", response.Headers.Location.AbsolutePath);
            var plan = Ok(HttpMethod.Get, $"{PLANS}/{id}");
            Assert.Equal((name, 1, "New"), ((string)plan["name"], (int)plan["scheduleId"], (string)plan["status"]));
            // Listing is per covenantee: the new plan shows for MelveNor and, in the next check,
            // not for JalvoLin.
            Assert.Contains(Ok(HttpMethod.Get, "api/v1.1/mp/MediaPlans"), x => (int)x["id"] == id);
            // JalvoLin's covenantee does not see it.
            Assert.DoesNotContain(Ok(HttpMethod.Get, PLANS, key: JALVOLIN), x => (int)x["id"] == id);

            string new_name = NewName("renamed");
            // The rename returns the updated plan, and the second read shows the new name was
            // stored, not only echoed.
            Assert.Equal(new_name, (string)Ok(HttpMethod.Put, PLANS, new { id, name = new_name })["name"]);
            Assert.Equal(new_name, (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["name"]);

            // The spots, their items and the plan's discounts go with the plan.
            Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 13, "C00"), 1) });
            // Seeds a used discount directly, so the delete must also remove rows the API never
            // wrote.
            Execute("INSERT INTO mp_used_discounts (mediaplans_id, discount_values_id, discount_enabled, manager_value_f, apply_type) VALUES (@id, 1, 1, 10, 0)", new { id });
            Ok(HttpMethod.Delete, $"{PLANS}/{id}");
            // Adds three counts so one query covers positions, mp_phonograms rows and discounts
            // together; any leftover row makes the sum nonzero.
            Assert.Equal(0, Sql<int>("SELECT (SELECT COUNT(*) FROM mp_positions WHERE mediaplans_id = @id) + (SELECT COUNT(*) FROM mp_phonograms WHERE mediaplan_id = @id) " +
                "+ (SELECT COUNT(*) FROM mp_used_discounts WHERE mediaplans_id = @id)", new { id }));
            // After the delete, both a read and a second delete answer 400 with the not-found
            // message.
            Refused(HttpMethod.Get, $"{PLANS}/{id}", null, $"MediaPlan with id: {id} not found");
            Refused(HttpMethod.Delete, $"{PLANS}/{id}", null, $"MediaPlan with id: {id} not found");
        }

        [Fact]
        public void Create_update_and_delete_refuse_what_the_validators_and_permissions_refuse()
        {
            // Reserved without the interval query is refused by the validator.
            Refused(HttpMethod.Post, PLANS, new { name = NewName("reserved"), scheduleId = 1, status = "Reserved" }, "'Interval' must not be empty.");
            // An empty name fails model validation with the Required message.
            Refused(HttpMethod.Post, PLANS, new { name = "", scheduleId = 1, status = "New" }, "The Name field is required.");
            // Schedule 2 is not JalvoLin's; Approved needs the flag that JalvoLin's createMediaPlan leaves out; Blocked never.
            Refused(HttpMethod.Post, PLANS, new { name = NewName("schedule 2"), scheduleId = 2, status = "New" }, "Incorrect ScheduleId", JALVOLIN);
            Refused(HttpMethod.Post, PLANS, new { name = NewName("approved"), scheduleId = 1, status = "Approved" }, "Insufficient access rights", JALVOLIN);
            Refused(HttpMethod.Post, PLANS, new { name = NewName("blocked"), scheduleId = 1, status = "Blocked" }, "Insufficient access rights");

            // A reserve made with the plan carries its interval.
            int reserved = (int)Ok(HttpMethod.Post, $"{PLANS}?interval=5", new { name = NewName("reserved"), scheduleId = 1, status = "Reserved" },
                expected: HttpStatusCode.Created)["id"];
            // Reads reserv_term and whether reserv_from was set. Expecting (5, 1) means the
            // interval came from the query string and a start time was stored.
            Assert.Equal((5, 1), Sql<(int, int)>("SELECT reserv_term, CASE WHEN reserv_from IS NULL THEN 0 ELSE 1 END FROM mp_mediaplans WHERE id = @reserved", new { reserved }));

            // A name that any plan has is refused, the plan's own too (the check counts every plan of that name).
            string name = (string)Ok(HttpMethod.Get, $"{PLANS}/{reserved}")["name"];
            // JalvoLin is refused MelveNor's plan name, so the uniqueness check spans covenantees.
            Refused(HttpMethod.Post, PLANS, new { name, scheduleId = 1, status = "New" }, $"MediaPlan with the name '{name}' already exists", JALVOLIN);
            Refused(HttpMethod.Put, PLANS, new { id = reserved, name }, "already exists");

            // Id 0 counts as empty for the update validator.
            Refused(HttpMethod.Put, PLANS, new { id = 0, name = "h12 no id" }, "'Id' must not be empty.");
            // Another covenantee's plan answers not found for JalvoLin.
            Refused(HttpMethod.Put, PLANS, new { id = reserved, name = "h12 theirs" }, $"MediaPlan with id: {reserved} not found", JALVOLIN);
            // JalvoLin's modifyMediaPlan leaves out Approved: an approved plan of its own stays as it is.
            int approved = CreatePlan("to approve", JALVOLIN);
            // JalvoLin may still move its own plan to Approved through ChangeStatus.
            Ok(HttpMethod.Put, $"{PLANS}/{approved}/ChangeStatus?status=Approved", key: JALVOLIN);
            Refused(HttpMethod.Put, PLANS, new { id = approved, name = NewName("modified") }, "Insufficient access rights", JALVOLIN);
            // Deleting that approved plan is refused with the same access message.
            Refused(HttpMethod.Delete, $"{PLANS}/{approved}", null, "Insufficient access rights", JALVOLIN);
        }

        [Fact]
        public void The_name_check_is_off_while_the_setting_disables_it()
        {
            // Through the program's services built here (ApiFixture.Services), whose settings cache is updated at the end: a
            // setting once read stays cached, and the started program is kept from reading this one.
            string name = (string)Ok(HttpMethod.Get, $"{PLANS}/{CreatePlan("same name")}")["name"];
            // Built for the mediator of the in-test service provider and not sent over HTTP.
            var command = new CreateMediaPlanCommand(1, new MediaPlanInfo { Name = name, ScheduleId = 1, Status = MediaPlanStatus.New }, null);
            var settings = _api.Services.GetRequiredService<IMpSettingsRepository>();
            var cache = _api.Services.GetRequiredService<MpSettingsCache>();
            // BinaryFormatter bytes of true and of false.
            byte[] disabled = Convert.FromHexString("0001000000FFFFFFFF010000000000000004010000000E53797374656D2E426F6F6C65616E01000000076D5F76616C75650001010B");
            // enabled is a copy of disabled with its second-to-last byte set to zero.
            byte[] enabled = disabled.ToArray();
            enabled[^2] = 0;

            // The row goes in enabled; the settings repository only sees it once its cache
            // reloads.
            Execute("INSERT INTO mp_settings (name, value, enabled) VALUES ('disableEqualsMediaPlanNameCheck', @disabled, 1)", new { disabled });
            try
            {
                // Waits until the repository reports the check off before sending. Without the
                // wait, the command would meet the duplicate-name refusal.
                WaitForNameCheck(settings, cache, false);
                using var scope = _api.Services.CreateScope();
                // A new scope gives the mediator its scoped services; .Result blocks until the
                // handler finishes.
                var result = scope.ServiceProvider.GetRequiredService<IMediator>().Send(command).Result;
                Assert.False(result.HasErrors, result.Error);
                // Two rows now have the name: the plan made at the start of the test and the
                // duplicate just created.
                Assert.Equal(2, Sql<int>("SELECT COUNT(*) FROM mp_mediaplans WHERE name = @name", new { name }));
            }
            finally
            {
                // Turned back on, and the cache updated, for the tests that follow.
                Execute("UPDATE mp_settings SET value = @enabled WHERE name = 'disableEqualsMediaPlanNameCheck'", new { enabled });
                // Waits for the check to come back on, so later tests that expect "already exists"
                // see it.
                WaitForNameCheck(settings, cache, true);
            }
        }

        // A setting once read stays cached until the tick refreshes the cache.
        private static void WaitForNameCheck(IMpSettingsRepository settings, MpSettingsCache cache, bool check)
        {
            // Polls every 200 ms and sets ForceUpdateCache on each pass so the next GetMpSettings
            // reloads. It fails after 30 s. Here false is awaited after the disable row goes in,
            // and true after it is reset.
            for (var waited = System.Diagnostics.Stopwatch.StartNew(); settings.GetMpSettings().Result.CheckUniqueMediaPlanName.Value != check; Thread.Sleep(200))
            {
                cache.ForceUpdateCache = true;
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "the settings cache keeps the old name check");
            }
        }

        [Fact]
        public void The_status_changes_where_the_permission_map_allows_it_and_a_reserve_sets_its_interval()
        {
            int id = CreatePlan("status");
            // Local helper that changes this plan's status and returns the status in the response.
            string Change(string status, string query = "") => (string)Ok(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status={status}{query}")["status"];
            Assert.Equal("Agreed", Change("Agreed"));
            Assert.Equal("Reserved", Change("Reserved", "&interval=2"));
            // Checks that the reserve took interval 2 and a reserv_from within 60 s of the
            // database clock, so the start was set at the change.
            Assert.Equal((2, 1), Sql<(int, int)>("SELECT reserv_term, CASE WHEN ABS(DATEDIFF(second, reserv_from, GETDATE())) < 60 THEN 1 ELSE 0 END FROM mp_mediaplans WHERE id = @id", new { id }));
            Assert.Equal("Approved", Change("Approved"));
            // Leaving Reserved for Approved clears reserv_term to NULL.
            Assert.Null(Sql<int?>("SELECT reserv_term FROM mp_mediaplans WHERE id = @id", new { id }));
            // Walks the remaining statuses and back to New; MelveNor's map allows each step.
            foreach (var status in new[] { "OnAir", "Blocked", "Closed", "New" })
                Assert.Equal(status, Change(status));
            // A separate read shows the last change was stored.
            Assert.Equal("New", (string)Ok(HttpMethod.Get, $"{PLANS}/{id}")["status"]);

            // The strict user's map lets a New plan go to Agreed only; from Agreed the default (every status) holds.
            int strict = CreatePlan("strict", STRICT);
            // For the strict user, New to Approved is refused, New to Agreed is allowed, and from
            // Agreed Approved then goes through.
            Refused(HttpMethod.Put, $"{PLANS}/{strict}/ChangeStatus?status=Approved", null, "Insufficient access rights", STRICT);
            Ok(HttpMethod.Put, $"{PLANS}/{strict}/ChangeStatus?status=Agreed", key: STRICT);
            Assert.Equal("Approved", (string)Ok(HttpMethod.Put, $"{PLANS}/{strict}/ChangeStatus?status=Approved", key: STRICT)["status"]);

            // An unknown status name fails model binding with 400.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Finished", null, "The value 'Finished' is not valid.");
            // The strict user's plan is not found under MelveNor's key.
            Refused(HttpMethod.Put, $"{PLANS}/{strict}/ChangeStatus?status=New", null, $"MediaPlan with id: {strict} not found");
        }

        [Fact]
        public void Spots_are_priced_by_the_tariff_scale_the_discounts_and_the_settings_and_wrong_ones_come_back_rejected()
        {
            int id = CreatePlan("prices");
            // A free-position discount of 10 % on the plan.
            Execute("INSERT INTO mp_used_discounts (mediaplans_id, discount_values_id, discount_enabled, manager_value_f, apply_type) VALUES (@id, 1, 1, 10, 0)", new { id });
            // One put mixes three valid spots with four invalid ones. The response splits them
            // into updatedItems and rejectedItems instead of failing the whole request.
            var result = Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[]
            {
                Spot(Block(Day, 18, "C00"), 1), Spot(Block(Day, 12, "C01"), 2), Spot(Block(Saturday, 12, "C00"), 1),
                Spot("h12 no block", 1),
                Spot(Block(Day, 18, "C00"), 6),                        // JalvoLin's item
                Spot(Block(DateTime.Today.AddDays(-1), 18, "C00"), 1), // before now
                Spot(Block(Day, 18, "C00"), 1, media_plan_id: id + 1000),
            });
            // 4.00 x 30 s, 2.00 x 15 s and 1.00 x 30 s, less 10 %.
            var expected = new[] { (Block(Day, 12, "C01"), 2, 27m), (Block(Day, 18, "C00"), 1, 108m), (Block(Saturday, 12, "C00"), 1, 27m) }.OrderBy(x => x.Item1);
            Assert.Equal(expected, result["updatedItems"].Select(x => ((string)x["blockId"], (int)x["mediaItemId"], (decimal)x["cost"])).OrderBy(x => x.Item1));
            // Four rejections, compared as a sorted list of reason names.
            Assert.Equal(new[] { "MediaItemNotFound", "WrongBlockId", "WrongMediaPlanId", "WrongPlacementDate" },
                result["rejectedItems"].Select(x => (string)x["reasonType"]).OrderBy(x => x));
            // Reading the spots back gives the same JSON text as updatedItems, order and cost
            // included, so what the put reports is what was stored.
            Assert.Equal(result["updatedItems"].ToString(), Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots").ToString());

            // Scale 2 of schedule 2 prices a placement: 150.00 at 12, whatever the length.
            int placement = CreatePlan("placement", schedule_id: 2);
            // Item 2 is only 15 s yet costs the flat 150, so the length does not enter a placement
            // price.
            Assert.Equal(150m, (decimal)Ok(HttpMethod.Put, $"{PLANS}/{placement}/Spots", new[] { Spot(Block(Day, 12, "C00"), 2) })["updatedItems"].Single()["cost"]);

            // Another covenantee reading the spots gets Access denied.
            Refused(HttpMethod.Get, $"{PLANS}/{id}/Spots", null, "Access denied", JALVOLIN);
            // Item id 0 fails validation for the whole request, unlike the per-spot rejections
            // above.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 18, "C00"), 0) }, "'Media Item Id' must not be empty.");
        }

        [Fact]
        public void Spots_in_a_block_the_user_may_not_use_or_beyond_its_free_time_are_rejected_and_a_put_replaces_the_rest()
        {
            int id = CreatePlan("free time", JALVOLIN);
            string ads = Block(Day, 21, "C00");   // ads :15, 120 s: four spots of 30 s
            var result = Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[]
            {
                Spot(ads, 6), Spot(ads, 6), Spot(ads, 6), Spot(ads, 6), Spot(ads, 6),
                Spot(Block(Day, 21, "C01"), 6),   // ads :45: not one of JalvoLin's play blocks
            }, JALVOLIN);
            // Four spots of 30 s fill the 120 s exactly, so the fifth is rejected for free time.
            // The C01 spot is rejected as a block JalvoLin may not use.
            Assert.Equal(4, result["updatedItems"].Count());
            Assert.Equal(new[] { "BlockHasNotEnoughFreeTime", "BlockIsNotExistOrNotAllowed" }, result["rejectedItems"].Select(x => (string)x["reasonType"]).OrderBy(x => x));

            // Spots of the window that a put leaves out are removed.
            var kept = result["updatedItems"].Take(2).Select(x => Spot(ads, 6, (int)x["id"], id)).ToArray();
            Assert.Equal(2, Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", kept, JALVOLIN)["updatedItems"].Count());
            // The database shows the other two were deleted, not just left out of the response.
            Assert.Equal(2, Sql<int>("SELECT COUNT(*) FROM mp_positions WHERE mediaplans_id = @id", new { id }));
        }

        [Fact]
        public void A_spot_sent_again_without_its_id_gives_its_time_back_and_stays_the_plans_one_spot()
        {
            int id = CreatePlan("resent");
            // A 70 s item of MelveNor's (the block's reserved time is summed from samples): more than half of the 120 s ads :15.
            int item = Sql<int>("INSERT INTO PH (Name, FileName, Duration, Type, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, Deleted, StartThis, Archive, Cmd2) " +
                "VALUES ('h18 70s', 'h18.mp3', 70000, 1, 0, 0, 0, 44100, 3087000, 0, 0, 0, 8); SELECT CAST(SCOPE_IDENTITY() AS int)");
            // Links the item to attribute value 1. The loop below then polls for up to 30 s until
            // the item endpoint answers 200 for MelveNor.
            Execute("INSERT INTO PH_TO_ATTRVALS (ph_id, attrval_id) VALUES (@item, 1)", new { item });
            for (var waited = System.Diagnostics.Stopwatch.StartNew(); Send(HttpMethod.Get, $"api/v1/mp/MediaItems/{item}").StatusCode != HttpStatusCode.OK; Thread.Sleep(200))
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "the item did not show");
            string ads = Block(Day, 19, "C00");
            // The first put stores one 70 s spot in the 120 s block.
            Assert.Single(Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(ads, item) })["updatedItems"]);

            // The same spot is sent again without its id. If the stored 70 s still counted, 70 +
            // 70 > 120 would reject it. The empty rejected list shows its time was given back.
            var result = Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(ads, item) });
            Assert.Empty(result["rejectedItems"]);
            // Single shows the resent spot replaced the earlier one instead of adding a second
            // position.
            Assert.Equal((ads, item), Ok(HttpMethod.Get, $"{PLANS}/{id}/Spots").Select(x => ((string)x["blockId"], (int)x["mediaItemId"])).Single());
        }

        [Fact]
        public void A_locked_plan_is_refused_and_the_lock_that_a_call_takes_is_released()
        {
            int id = CreatePlan("lock");
            // Lock key is the plan name, an underscore and the id; the row must match this to
            // block the plan.
            string obj_name = Sql<string>("SELECT name FROM mp_mediaplans WHERE id = @id", new { id }) + "_" + id;
            // A current lock held by another editor.
            Execute("INSERT INTO locked_objects (obj_name, last_update, owner_name) VALUES (@obj_name, GETDATE(), 'h12 other editor')", new { obj_name });
            // Both the spot put and the status change check the lock.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 14, "C00"), 1) }, $"MediaPlan '{id}' is already in use");
            Refused(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Agreed", null, $"MediaPlan '{id}' is already in use");
            // Deleting the row frees the plan for the calls below.
            Execute("DELETE FROM locked_objects WHERE obj_name = @obj_name", new { obj_name });

            Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 14, "C00"), 1) });
            Ok(HttpMethod.Put, $"{PLANS}/{id}/ChangeStatus?status=Agreed");
            // After both successful calls no row under this key is left, so each call released the
            // lock it took.
            Assert.Equal(0, Sql<int>("SELECT COUNT(*) FROM locked_objects WHERE obj_name = @obj_name", new { obj_name }));
        }

        [Fact]
        public void A_spot_update_that_fails_while_saving_releases_the_lock_it_took()
        {
            // A user of its own, whose network is taken away after it made a plan: saving its spots then fails.
            string key = "h20-" + Guid.NewGuid().ToString("N");
            // A new user with its own key, covenantee 1, network 1, a 180-day limit and AllMedia
            // blocks; SCOPE_IDENTITY returns its id.
            int user = Sql<int>("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId, networkId, configJson) VALUES (@key, 1, @key, 1, 1, " +
                "'{\"apiConfig\":{\"daysLimit\":180},\"allowedBlocks\":\"AllMedia\"}'); SELECT CAST(SCOPE_IDENTITY() AS int)", new { key });
            // Gives the user schedule 1 with tariff scale 1 so it can make a plan there.
            Execute("INSERT INTO ApiUser_Schedules (apiUserId, scheduleId, tariffScaleId) VALUES (@user, 1, 1)", new { user });
            int id = CreatePlan("save fails", key);
            // Sets the user's network in the table, then polls the Networks endpoint until it
            // answers the given status, which shows the user cache has reloaded.
            void SetNetwork(int? network_id, HttpStatusCode networks)
            {
                Execute("UPDATE ApiUsers SET networkId = @network_id WHERE id = @user", new { network_id, user });
                for (var waited = System.Diagnostics.Stopwatch.StartNew(); Send(HttpMethod.Get, "api/v1/mp/Networks", key: key).StatusCode != networks; Thread.Sleep(200))
                    Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "the user cache keeps the network");
            }
            // Without a network, the Networks call answers 400.
            SetNetwork(null, HttpStatusCode.BadRequest);
            // The save fails with "has no Network" after the call has taken the plan's lock.
            Refused(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 15, "C00"), 1) }, "has no Network", key);

            SetNetwork(1, HttpStatusCode.OK);
            // This put succeeds, so no lock was left over from the failed one.
            Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 15, "C00"), 1) }, key);
        }

        [Fact]
        public void Positions_on_the_end_day_of_a_range_that_ends_earlier_in_the_day_than_it_starts_are_read()
        {
            int id = CreatePlan("durations");
            // A spot at 02 on Day; the id of the stored position is read back.
            int position = (int)Ok(HttpMethod.Put, $"{PLANS}/{id}/Spots", new[] { Spot(Block(Day, 2, "C00"), 1) })["updatedItems"].Single()["id"];
            // A new cache instance built from the program's ApiServiceConfig, separate from the
            // one the program uses.
            var cache = new MpPosDurationCache(_api.Services.GetRequiredService<ApiServiceConfig>());
            // The range runs from 18:00 the day before to 06:00 on Day, so its end time of day is
            // earlier than its start's. The 02:00 position on the end day must still be returned,
            // under the key Day.
            var durations = cache.GetMpPosDurationsAsync(1, Day.AddDays(-1).AddHours(18), Day.AddHours(6)).Result;
            Assert.Contains(durations[Day], x => x.Id == position);
        }

        [Fact]
        public void The_used_discounts_are_read_for_the_plans_asked_for_only()
        {
            int asked = CreatePlan("discounts asked"), other = CreatePlan("discounts other");
            Execute("INSERT INTO mp_used_discounts (mediaplans_id, discount_values_id, discount_enabled, manager_value_f, apply_type) VALUES (@asked, 1, 1, 10, 0), (@other, 1, 1, 10, 0)", new { asked, other });
            using var connection = _api.Sql.Connection();
            // Both plans have a discount row, but the keys hold only the asked plan's id.
            Assert.Equal(new[] { asked }, DiscountsQueryHelper.ReadMpUsedDiscountsAsync(new List<int> { asked }, connection).Result.Keys);
        }

        [Fact]
        public void A_covenantee_renamed_in_the_database_is_reloaded_by_the_cache()
        {
            string name = NewName("covenantee");
            // Adds a user and a covenantee for it. The second SCOPE_IDENTITY gives the
            // covenantee's id.
            int covenantee = Sql<int>("INSERT INTO USERS (Login, password) VALUES (@name, 'pw'); " +
                "INSERT INTO mp_covenantees (users_id, name) VALUES (CAST(SCOPE_IDENTITY() AS int), @name); SELECT CAST(SCOPE_IDENTITY() AS int)", new { name });
            var cache = _api.Services.GetRequiredService<CovenanteeIncludeMpCache>();
            // The first read loads the covenantee into the cache.
            Assert.Equal(name, cache.GetAsync(covenantee).Result.Name);
            Execute("UPDATE mp_covenantees SET name = @new_name WHERE id = @covenantee", new { new_name = name + " renamed", covenantee });
            // Polls for up to 30 s until the cache serves the new name.
            for (var waited = System.Diagnostics.Stopwatch.StartNew(); cache.GetAsync(covenantee).Result.Name != name + " renamed"; Thread.Sleep(200))
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "the covenantee cache keeps the old name");
        }

        [Fact]
        public void An_expired_reserve_is_reset_by_the_tick_and_a_locked_one_is_not()
        {
            int expired = CreatePlan("expired", status: "Reserved"), locked = CreatePlan("locked", status: "Reserved");
            // Moves both reserves three hours back with reserv_term 1, so both count as expired
            // for the reset.
            Execute("UPDATE mp_mediaplans SET reserv_from = @from, reserv_term = 1 WHERE id IN @ids", new { from = DateTime.Now.AddHours(-3), ids = new[] { expired, locked } });
            // Locks only the second plan, using the name_id key.
            string obj_name = Sql<string>("SELECT name FROM mp_mediaplans WHERE id = @locked", new { locked }) + "_" + locked;
            Execute("INSERT INTO locked_objects (obj_name, last_update, owner_name) VALUES (@obj_name, GETDATE(), 'h12 other editor')", new { obj_name });
            (int, int?, int?) Status(int plan_id) => Sql<(int, int?, int?)>("SELECT status, prev_status, reserv_term FROM mp_mediaplans WHERE id = @plan_id", new { plan_id });
            try
            {
                // The tick runs it at start and every 150 ticks; here at once, as the tick calls it.
                using (var connection = new SqlConnection(_api.Sql.ConnectionString))
                    _api.Services.GetRequiredService<MediaPlanReserveReset>().UpdateAsync(connection).Wait();
                // The expired plan becomes status 1, keeps 3 in prev_status and has its term
                // cleared.
                Assert.Equal((1, 3, null), Status(expired));
                // The locked plan keeps status 3, no prev_status and its term, so the reset skips
                // it.
                Assert.Equal((3, null, 1), Status(locked));
            }
            finally
            {
                // The lock is removed even if the asserts above fail.
                Execute("DELETE FROM locked_objects WHERE obj_name = @obj_name", new { obj_name });
            }
            // The API reads through a plan cache, so the loop waits until the reset plan shows
            // New.
            for (var waited = System.Diagnostics.Stopwatch.StartNew(); (string)Ok(HttpMethod.Get, $"{PLANS}/{expired}")["status"] != "New"; Thread.Sleep(200))
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "the plan cache keeps the reserve");
        }

        [Fact]
        public void Play_history_holds_plays_of_the_callers_own_media_items_only()
        {
            // A random minute offset keeps this test's play time apart from other rows, so the
            // time filters below see only its own plays.
            var played = new DateTime(2023, 3, 1, 8, 15, 0).AddMinutes(new Random().Next(100000));
            // Three plays at one time: items 3 and 6 with sizes, item 1 with a NULL PlaySize.
            Execute("INSERT INTO PH_PLAY_HISTORY (ph_id, PlayTime, PlaySize, mp_pos_id) VALUES (3, @played, 123456, NULL), (6, @played, 654321, NULL), (1, @played, NULL, NULL)", new { played });

            var melvenor = Ok(HttpMethod.Get, "api/v1/mp/PlayHistory").Where(x => (DateTime)x["playTime"] == played).ToList();
            // Single shows that, of the two MelveNor items played at this time, only item 3's row
            // is returned; item 1's NULL-size row is not.
            Assert.Equal((3, 123456), ((int)melvenor.Single()["mediaItemId"], (int)melvenor.Single()["playSize"]));
            var jalvolin = Ok(HttpMethod.Get, "api/v1.1/mp/PlayHistory", key: JALVOLIN);
            Assert.Equal(654321, (int)jalvolin.Single(x => (DateTime)x["playTime"] == played)["playSize"]);
            // Every row in JalvoLin's full list is item 6, whatever its time.
            Assert.All(jalvolin, x => Assert.Equal(6, (int)x["mediaItemId"]));
            // MediaBox users have no mp play history (theirs is rp/PlayHistory by player).
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/v1/mp/PlayHistory", key: "key-mediabox").StatusCode);
        }
    }
}
