using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using MediaIntegration.Tests.Fixtures;
using Microsoft.Data.SqlClient;
using Xunit;

namespace MediaIntegration.Tests
{
    /// <summary>The SQL engine side of the SQL Server stand-in: the T-SQL batches of MediaPlanQueryHelper (R1-R3 and R18
    /// through its own methods, R7 with its layout condensed) on the pelrodex.sql schema, through the real SqlClient and Dapper.</summary>
    [Collection(SqlServerCollection.Name)]
    public class SqlServerStandInEngineTests
    {
        private readonly SqlServerFixture _sql;

        public SqlServerStandInEngineTests(SqlServerFixture sql) { _sql = sql; }

        /// <summary>
        /// The suffix is eight hex digits of a new GUID.
        /// </summary>
        private static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>A media plan with its user, covenantee and tariff scale; returns (plan id, covenantee id).</summary>
        private static async Task<(int plan_id, int covenantee_id)> CreatePlanAsync(SqlConnection connection, string name, int status, int schedule_id,
            DateTime? reserv_from = null, int? reserv_term = null)
        {
            // Each plan gets its own user, covenantee and tariff scale, so callers pass only what
            // a test varies.
            int user_id = await connection.QuerySingleAsync<int>("INSERT INTO USERS (Login) OUTPUT INSERTED.id VALUES (@login)", new { login = Unique("user") });
            int covenantee_id = await connection.QuerySingleAsync<int>("INSERT INTO mp_covenantees (users_id, name) OUTPUT INSERTED.id VALUES (@user_id, @name)", new { user_id, name });
            // The scale begins months before the plan's begin date; its type and default flag are
            // fixed values.
            int scale_id = await connection.QuerySingleAsync<int>(
                "INSERT INTO mp_tariff_scales (schedules_id, begin_date, type, max_persent, exchange, default_scale) OUTPUT INSERTED.id VALUES (@schedule_id, @begin, 1, 0, 0, 1)",
                new { schedule_id, begin = new DateTime(2024, 1, 1) });
            // The begin, end and modify dates all fall on the same day. ignoreByMediaPlaner is 0,
            // so batches that filter on ignoreByMediaPlaner = 0 still see this plan.
            int plan_id = await connection.QuerySingleAsync<int>(@"
                INSERT INTO mp_mediaplans (users_id, tariff_scales_id, covenantees_id, schedules_id, name, begin_date, end_date, modify_date,
                                           status, reserv_from, reserv_term, ignoreByMediaPlaner, mode, force_simplified_state_check_mode)
                OUTPUT INSERTED.id
                VALUES (@user_id, @scale_id, @covenantee_id, @schedule_id, @name, @begin, @begin, @begin, @status, @reserv_from, @reserv_term, 0, 0, 0)",
                new { user_id, scale_id, covenantee_id, schedule_id, name, begin = new DateTime(2024, 5, 1), status, reserv_from, reserv_term });
            return (plan_id, covenantee_id);
        }

        [Fact]
        public async Task Lock_batches_take_refresh_expire_and_release_the_plan_lock()
        {
            await using var connection = _sql.Connection();
            string name = Unique("lock");
            // Status 1 on schedule 1; for the lock only the plan's name and id matter.
            var (plan_id, _) = await CreatePlanAsync(connection, name, 1, 1);
            var api_user = new ApiUserDto { Id = 7 };
            const string COUNT = "SELECT COUNT(*) FROM locked_objects WHERE obj_name = @obj";
            // The lock row is keyed by the plan's name and id joined by an underscore.
            var obj = new { obj = $"{name}_{plan_id}" };
            // With no lock row yet, the plan counts as unlocked.
            Assert.True(await MediaPlanQueryHelper.CheckMediaPlanDbObjectUnlockAsync(plan_id, connection));

            await MediaPlanQueryHelper.SetMediaPlanDbObjectLockAsync(api_user, plan_id, connection);
            await MediaPlanQueryHelper.SetMediaPlanDbObjectLockAsync(api_user, plan_id, connection);  // the existing lock is refreshed, not doubled
            Assert.False(await MediaPlanQueryHelper.CheckMediaPlanDbObjectUnlockAsync(plan_id, connection));
            Assert.Equal(1, await connection.ExecuteScalarAsync<int>(COUNT, obj));
            // The owner holds the API user's id in the form ApiUser(n)_ followed by more text;
            // only that prefix is fixed.
            string owner = await connection.QuerySingleAsync<string>("SELECT owner_name FROM locked_objects WHERE obj_name = @obj", obj);
            Assert.StartsWith("ApiUser(7)_", owner);
            Assert.True(owner.Length > "ApiUser(7)_".Length);

            // a lock older than the offset counts as expired and goes
            await connection.ExecuteAsync("UPDATE locked_objects SET last_update = DATEADD(second, -121, GETDATE()) WHERE obj_name = @obj", obj);
            // The check reports the plan as unlocked and also deletes the stale row, as the count
            // below shows.
            Assert.True(await MediaPlanQueryHelper.CheckMediaPlanDbObjectUnlockAsync(plan_id, connection));
            Assert.Equal(0, await connection.ExecuteScalarAsync<int>(COUNT, obj));

            await MediaPlanQueryHelper.SetMediaPlanDbObjectLockAsync(api_user, plan_id, connection);
            // Reset removes a fresh lock at once, without waiting for it to expire.
            await MediaPlanQueryHelper.ResetMediaPlanDbObjectLockAsync(plan_id, connection);
            Assert.True(await MediaPlanQueryHelper.CheckMediaPlanDbObjectUnlockAsync(plan_id, connection));
        }

        [Fact]
        public async Task Xml_temp_table_batch_sums_the_booked_time_per_block()
        {
            await using var connection = _sql.Connection();
            // The connection is opened first because BeginTransactionAsync below needs an open
            // connection, while Dapper opens and closes a closed one around each call.
            await connection.OpenAsync();
            int schedule_id = await connection.QuerySingleAsync<int>("INSERT INTO SCHEDULES (name, path) OUTPUT INSERTED.id VALUES (@name, '/')", new { name = Unique("sch") });
            var (plan_id, covenantee_id) = await CreatePlanAsync(connection, Unique("xml"), 1, schedule_id);
            // (10 * 1000.0) / 3 = 3333.33...: the int column keeps 3333
            int ph_id = await connection.QuerySingleAsync<int>(@"INSERT INTO PH (FileName, Duration, StartNext, Ph_Start, Ph_Stop, Freq, SmplSize, Deleted, StartThis, Archive)
                OUTPUT INSERTED.id VALUES ('a.wav', 1, 0, 0, 0, 3, 10, 0, 0, 0)");
            await connection.ExecuteAsync("INSERT INTO mp_phonograms (ph_id, mediaplan_id, covenantee_id, plan_number) VALUES (@ph_id, @plan_id, @covenantee_id, 1)", new { ph_id, plan_id, covenantee_id });
            var hour = new DateTime(2024, 5, 4, 17, 0, 0);
            // Block type 2, position 0 and plan number 1 in the first hour: the values the first
            // BlockInfo asks for.
            await connection.ExecuteAsync(@"INSERT INTO mp_positions (mediaplans_id, users_id, date, block_number, plan_number, version, type, position, placementMethod, sort_position)
                SELECT @plan_id, users_id, @hour, 1, 1, 0, 2, 0, 0, 0 FROM mp_mediaplans WHERE id = @plan_id", new { plan_id, hour });

            // The batch drops any leftover #tmpTable both first and last, which lets it run twice
            // on one connection. A plan counts when ignoreByMediaPlaner is 0 and it either sits on
            // the schedule or has schedules_id -1 and is listed for the schedule in
            // mp_mediaplan_scheds.
            const string query = @"
            IF OBJECT_ID('tempdb..#tmpTable') IS NOT NULL DROP TABLE #tmpTable;
            CREATE TABLE #tmpTable (DateWithHour datetime, BlockType int, BlockTypePosition smallint, ReservedTime int);
            DECLARE @data_xml XML = @data_xml_string;
            INSERT INTO #tmpTable (DateWithHour, BlockType, BlockTypePosition, ReservedTime)
            SELECT CAST(CASE WHEN List.Id.value('@DateWithHour', 'datetime') = '' THEN NULL ELSE List.Id.value('@DateWithHour', 'datetime') END AS datetime),
                   List.Id.value('@BlockType', 'int'), List.Id.value('@BlockTypePosition', 'smallint'), 0
            FROM @data_xml.nodes('/root/BlockInfo') AS List(Id);
            DECLARE @tmpMpIdTable TABLE (id int);
            INSERT INTO @tmpMpIdTable SELECT id FROM mp_mediaplans AS mp WHERE mp.ignoreByMediaPlaner = 0 AND (schedules_id = @schedule_id
                OR (mp.schedules_id = -1 AND EXISTS(SELECT id FROM mp_mediaplan_scheds AS mp_sch WHERE mp_sch.schedule_id = @schedule_id AND mp_sch.mediaplan_id = mp.id)));
            UPDATE tmp
            SET ReservedTime = ISNULL((SELECT SUM(dur) FROM (
                SELECT (SELECT CASE WHEN ph.Freq = 0 THEN 0
                        ELSE (((ph.SmplSize - ph.Ph_Start - ph.Ph_Stop - ph.StartThis - ph.StartNext) * 1000.0) / ph.Freq) END) AS dur
                FROM mp_phonograms AS mp_ph
                    INNER JOIN PH AS ph ON ph.id = mp_ph.ph_id
                    INNER JOIN mp_positions AS mp_pos ON mp_ph.mediaplan_id = mp_pos.mediaplans_id
                WHERE mp_pos.date = tmp.DateWithHour AND mp_pos.type = tmp.BlockType AND mp_pos.position = tmp.BlockTypePosition
                    AND mp_ph.plan_number = mp_pos.plan_number AND mp_ph.mediaplan_id IN (SELECT id FROM @tmpMpIdTable)) AS d), 0)
            FROM #tmpTable AS tmp;
            SELECT * FROM #tmpTable;
            IF OBJECT_ID('tempdb..#tmpTable') IS NOT NULL DROP TABLE #tmpTable;";
            // There are two blocks: the booked hour and the next hour, which has no position, so
            // its SUM is NULL and ISNULL turns it into 0. The "s" format writes the sortable ISO
            // form that the XML value cast to datetime accepts.
            string xml = $"<root><BlockInfo DateWithHour=\"{hour:s}\" BlockType=\"2\" BlockTypePosition=\"0\" /><BlockInfo DateWithHour=\"{hour.AddHours(1):s}\" BlockType=\"2\" BlockTypePosition=\"0\" /></root>";
            for (int run = 0; run < 2; run++)
            {
                // Each run's transaction is disposed without a commit and rolls back, and both
                // runs must return the same rows.
                await using var tx = await connection.BeginTransactionAsync();
                var rows = (await connection.QueryAsync<(DateTime DateWithHour, int BlockType, short BlockTypePosition, int ReservedTime)>(
                    query, new { schedule_id, data_xml_string = xml }, tx)).ToList();
                Assert.Equal(new[] { (hour, 2, (short)0, 3333), (hour.AddHours(1), 2, (short)0, 0) }, rows);
            }
        }

        [Fact]
        public async Task Update_output_into_table_variable_from_join_resets_expired_reserves()
        {
            // MediaPlanStatus values are taken as ints so they can be compared with the status
            // columns.
            const int reserved = (int)MediaPlanStatus.Reserved, released = (int)MediaPlanStatus.New;
            await using var connection = _sql.Connection();
            // Both reserves have a term of 2, one from 3 hours ago and one from 1 hour ago, and
            // only the first has run out.
            var (expired, covenantee_id) = await CreatePlanAsync(connection, Unique("exp"), reserved, 1, DateTime.Now.AddHours(-3), 2);
            var (current, _) = await CreatePlanAsync(connection, Unique("cur"), reserved, 1, DateTime.Now.AddHours(-1), 2);
            // Both plans now share one covenantee, which the ApiUsers row below points at, so the
            // two plans differ only in their reserve time.
            await connection.ExecuteAsync("UPDATE mp_mediaplans SET covenantees_id = @covenantee_id WHERE id = @current", new { covenantee_id, current });
            await connection.ExecuteAsync("INSERT INTO ApiUsers (name, type, apiKey, covenanteeId) VALUES ('reserve', 1, @key, @covenantee_id)", new { key = Unique("key"), covenantee_id });
            // Both plans get a position with version 5, so the check can see which positions the
            // reset rewrites.
            await connection.ExecuteAsync(@"INSERT INTO mp_positions (mediaplans_id, users_id, date, block_number, plan_number, version, type, position, placementMethod, sort_position)
                SELECT id, users_id, begin_date, 1, 1, 5, 1, 0, 0, 0 FROM mp_mediaplans WHERE id IN @ids", new { ids = new[] { expired, current } });

            // Returns the ids of the plans the batch reset.
            var ids = await MediaPlanQueryHelper.ResetMediaPlansFromReserveAsync(connection);

            Assert.Equal(new[] { expired }, ids);
            var plans = (await connection.QueryAsync<(int id, int status, int? prev_status, DateTime? reserv_from, int version)>(
                "SELECT mp.id, mp.status, mp.prev_status, mp.reserv_from, pos.version FROM mp_mediaplans mp JOIN mp_positions pos ON pos.mediaplans_id = mp.id WHERE mp.id IN @ids ORDER BY mp.id",
                new { ids = new[] { expired, current } })).ToList();
            // The expired plan goes back to New, keeps Reserved as prev_status and loses
            // reserv_from, and its position's version drops to 0.
            Assert.Equal((expired, released, (int?)reserved, (DateTime?)null, 0), plans[0]);
            // The current reserve keeps its status, has no prev_status and its position stays at
            // version 5.
            Assert.Equal((current, reserved, (int?)null, 5), (plans[1].id, plans[1].status, plans[1].prev_status, plans[1].version));
        }

        [Fact]
        public async Task Datediff_counts_boundaries_and_dateadd_moves_dates()
        {
            await using var connection = _sql.Connection();
            // One row of five columns is read as a tuple in column order.
            var row = await connection.QuerySingleAsync<(int seconds, int days, int months, DateTime hours_later, DateTime month_end)>(
                "SELECT DATEDIFF(second, @a, @b), DATEDIFF(day, @c, @d), DATEDIFF(month, @c, @d), DATEADD(HOUR, 5, @a), DATEADD(month, 1, @e)",
                new { a = new DateTime(2024, 1, 1, 0, 0, 59, 900), b = new DateTime(2024, 1, 1, 0, 1, 0, 100),
                      c = new DateTime(2024, 1, 31, 23, 59, 0), d = new DateTime(2024, 2, 1, 0, 1, 0), e = new DateTime(2024, 1, 31) });
            // Adding five hours keeps the milliseconds, and adding a month to the 31st lands on
            // the last day of the shorter next month, the 29th in this leap year.
            Assert.Equal((1, 1, 1, new DateTime(2024, 1, 1, 5, 0, 59, 900), new DateTime(2024, 2, 29)), row);
        }

        [Fact]
        public async Task Text_comparison_ignores_case_like_the_default_collation()
        {
            await using var connection = _sql.Connection();
            // The key is in mixed case, so both its upper-case and lower-case forms differ from
            // it.
            string key = Unique("Key-AbC");
            int id = await connection.QuerySingleAsync<int>("INSERT INTO ApiUsers (name, type, apiKey) OUTPUT INSERTED.id VALUES (@name, 1, @key)", new { name = "Case", key });
            // Dapper maps an int result to the first column, id, and the upper-cased key still
            // finds the row.
            Assert.Equal(id, await connection.QuerySingleAsync<int>("SELECT id, name, type, apiKey, stamp FROM ApiUsers WHERE apiKey = @api_key", new { api_key = key.ToUpperInvariant() }));
            // This key differs from the stored one only in case, and the insert must still fail as
            // a duplicate.
            var ex = await Assert.ThrowsAsync<SqlException>(() => connection.ExecuteAsync("INSERT INTO ApiUsers (name, type, apiKey) VALUES ('Dup', 1, @key)", new { key = key.ToLowerInvariant() }));
            Assert.Equal(2627, ex.Number);
        }
    }
}
