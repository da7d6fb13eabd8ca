// Part of the Solrovan content server stand-in: schedule slices, computed from the grid and the player media plans in the database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using SelneVia.Helpers;
using SelneVia.Models;

namespace SolrovanStandIn
{
    /// <summary>
    /// The blocks of a schedule's grid on a date (name, type, start, full time) with the spots of
    /// the player media plans (ignoreByMediaPlaner = 1) that target the player or the profile, and
    /// the free time that is left. A spot sits in the block whose id (date, hour, block type, place
    /// of that type in the hour) it carries, as the program's virtual grid places it.
    /// </summary>
    public class ScheduleSlices
    {
        private const string MEDIA_PLAN_DATE_HEADER = "MediaPlanDate";
        private const string SCHEDULE_ID_HEADER = "ScheduleId";

        private const string PLANS_OF_PLAYER = @"(mp.id IN (SELECT mediaPlanId FROM dmdb_Player_MediaPlan WHERE playerId = @target_id)
    OR mp.id IN (SELECT pm.mediaPlanId FROM dmdb_PlayerProfile_MediaPlan pm
        JOIN dmdb_Player_PlayerProfile pp ON pp.playerProfileId = pm.playerProfileId WHERE pp.playerId = @target_id))";

        private const string PLANS_OF_PROFILE = "mp.id IN (SELECT mediaPlanId FROM dmdb_PlayerProfile_MediaPlan WHERE playerProfileId = @target_id)";

        private class GridRow
        {
            public int Id { get; set; }
            public int? ScheduleId { get; set; }
            public DateTime? BeginDate { get; set; }
        }

        private class GridDayRow : ITemplateDay
        {
            public int Id { get; set; }
            public int? WeekDay { get; set; }
            public int? MonthNum { get; set; }
            public int? MonthDay { get; set; }
            public int? Week { get; set; }
        }

        private class GridBlockRow
        {
            public int HourNum { get; set; }
            public string Name { get; set; }
            public int Type { get; set; }
            public int BeginTime { get; set; }
            public int Duration { get; set; }
        }

        private class SpotRow
        {
            public int SpotId { get; set; }
            public int MediaPlanId { get; set; }
            public DateTime Date { get; set; }
            public int Type { get; set; }
            public int Position { get; set; }
            public int PlacementMethod { get; set; }
            public int SortPosition { get; set; }
            public int PhId { get; set; }
            public string Name { get; set; }
            public int MediaType { get; set; }
            public int Duration { get; set; }
            public int Freq { get; set; }
            public int SmplSize { get; set; }
            public int PhStart { get; set; }
            public int PhStop { get; set; }
            public int StartThis { get; set; }
            public int StartNext { get; set; }

            /// <summary>The sample span without its offsets in ms, or the planned Duration when there is no content.</summary>
            public int RuntimeMs => Freq != 0 && SmplSize != 0
                ? (int)((long)(SmplSize - PhStart - PhStop - StartThis - StartNext) * 1000 / Freq)
                : Duration;
        }

        private readonly StandInSettings _settings;

        public ScheduleSlices(StandInSettings settings)
        {
            _settings = settings;
        }

        /// <summary>GET api/ScheduleSlices/GetByPlayerId/{id}, header MediaPlanDate: the player's schedule.</summary>
        public async Task<IResult> GetByPlayerAsync(int id, HttpRequest request)
        {
            if (!TryGetDate(request, out var date))
                return PhonogramStore.Problem(StatusCodes.Status400BadRequest, $"{MEDIA_PLAN_DATE_HEADER} header (yyyy-MM-dd) is required");

            await using var connection = await OpenAsync();
            var schedule_id = await connection.QuerySingleOrDefaultAsync<int?>("SELECT scheduleId FROM dmdb_Players WHERE id = @id", new { id });
            if (schedule_id == null)
                return PhonogramStore.NotFound($"Player with id={id} and a schedule not found");

            return Results.Json(await GetSliceAsync(connection, schedule_id.Value, date, PLANS_OF_PLAYER, id));
        }

        /// <summary>GET api/ScheduleSlices/GetByProfileId/{id}, headers MediaPlanDate and ScheduleId.</summary>
        public async Task<IResult> GetByProfileAsync(int id, HttpRequest request)
        {
            if (!TryGetDate(request, out var date) || !int.TryParse(request.Headers[SCHEDULE_ID_HEADER], out var schedule_id))
                return PhonogramStore.Problem(StatusCodes.Status400BadRequest, $"{MEDIA_PLAN_DATE_HEADER} (yyyy-MM-dd) and {SCHEDULE_ID_HEADER} headers are required");

            await using var connection = await OpenAsync();
            var profiles = await connection.ExecuteScalarAsync<int>("SELECT COUNT(id) FROM dmdb_PlayerProfiles WHERE id = @id", new { id });
            if (profiles == 0)
                return PhonogramStore.NotFound($"Player profile with id={id} not found");

            return Results.Json(await GetSliceAsync(connection, schedule_id, date, PLANS_OF_PROFILE, id));
        }

        private async Task<List<SliceBlock>> GetSliceAsync(SqlConnection connection, int schedule_id, DateTime date, string plans_filter, int target_id)
        {
            var blocks = new Dictionary<string, SliceBlock>();
            var grid_day = await GetGridDayAsync(connection, schedule_id, date);
            if (grid_day == null)
                return new List<SliceBlock>();

            var grid_blocks = await connection.QueryAsync<GridBlockRow>(@"
SELECT cp.hour_num AS HourNum, pb.name AS Name, pb.type AS Type, pb.b_time AS BeginTime, pb.dur AS Duration
FROM GRID_CLOCK_POS cp
JOIN GRID_BLOCKS b ON b.clock_id = cp.clock_id
JOIN PLAY_BLOCKS pb ON pb.id = b.play_block_id
WHERE cp.day_id = @day_id", new { day_id = grid_day.Id });

            foreach (var hour_blocks in grid_blocks.GroupBy(x => x.HourNum))
            {
                // The first block of a type in the hour has place 0, the next of that type 1, in order of start.
                var types_counter = new Dictionary<int, int>();
                foreach (var grid_block in hour_blocks.OrderBy(x => x.BeginTime))
                {
                    var position = types_counter.TryGetValue(grid_block.Type, out var last) ? last + 1 : 0;
                    types_counter[grid_block.Type] = position;
                    var hour = date.Date.AddHours(hour_blocks.Key);
                    var block = new SliceBlock
                    {
                        Id = BlockId(hour, grid_block.Type, position),
                        Name = grid_block.Name,
                        Type = grid_block.Type,
                        StartDateTime = hour.AddMilliseconds(grid_block.BeginTime),
                        FullTimeMs = grid_block.Duration,
                        FreeTimeMs = grid_block.Duration
                    };
                    blocks.TryAdd(block.Id, block);
                }
            }

            var spots = await connection.QueryAsync<SpotRow>($@"
SELECT pos.id AS SpotId, pos.mediaplans_id AS MediaPlanId, pos.date AS Date, pos.type AS Type, pos.position AS Position,
    pos.placementMethod AS PlacementMethod, pos.sort_position AS SortPosition,
    ph.id AS PhId, ph.Name AS Name, ph.Type AS MediaType, ph.Duration AS Duration, ph.Freq AS Freq, ph.SmplSize AS SmplSize,
    ph.Ph_Start AS PhStart, ph.Ph_Stop AS PhStop, ph.StartThis AS StartThis, ph.StartNext AS StartNext
FROM mp_positions pos
JOIN mp_mediaplans mp ON mp.id = pos.mediaplans_id
JOIN mp_phonograms mp_ph ON mp_ph.mediaplan_id = pos.mediaplans_id AND mp_ph.plan_number = pos.plan_number
JOIN PH ph ON ph.id = mp_ph.ph_id
WHERE mp.ignoreByMediaPlaner = 1 AND pos.date >= @day_begin AND pos.date < @day_end AND {plans_filter}
ORDER BY pos.sort_position, pos.id", new { day_begin = date.Date, day_end = date.Date.AddDays(1), target_id });

            foreach (var spot in spots)
            {
                var hour = spot.Date.Date.AddHours(spot.Date.Hour);
                if (!blocks.TryGetValue(BlockId(hour, spot.Type, spot.Position), out var block))
                    continue;
                block.PlayerMediaItems.Add(new SliceMediaItem
                {
                    Id = spot.PhId,
                    Type = spot.MediaType,
                    Name = spot.Name,
                    Duration = spot.RuntimeMs,
                    SpotId = spot.SpotId,
                    MediaPlanId = spot.MediaPlanId,
                    PlacementMethod = spot.PlacementMethod,
                    SortPosition = spot.SortPosition
                });
                block.FreeTimeMs -= spot.RuntimeMs;
            }

            return blocks.Values.OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The schedule's grid (else its network's) with the latest begin date not after the date,
        /// and in it the template day that the day rules pick for the date.
        /// </summary>
        private static async Task<GridDayRow> GetGridDayAsync(SqlConnection connection, int schedule_id, DateTime date)
        {
            var network_id = await connection.QuerySingleOrDefaultAsync<int?>("SELECT network_id FROM SCHEDULES WHERE id = @schedule_id", new { schedule_id });
            var grids = await connection.QueryAsync<GridRow>(@"
SELECT id AS Id, schedule_id AS ScheduleId, bdate AS BeginDate FROM GRIDS
WHERE (schedule_id = @schedule_id OR (schedule_id IS NULL AND network_id = @network_id)) AND (bdate IS NULL OR bdate <= @date)",
                new { schedule_id, network_id, date = date.Date });

            foreach (var grid in grids.OrderByDescending(x => x.ScheduleId == schedule_id).ThenByDescending(x => x.BeginDate ?? DateTime.MinValue))
            {
                var days = await connection.QueryAsync<GridDayRow>(@"
SELECT id AS Id, week_day AS WeekDay, month_num AS MonthNum, month_day AS MonthDay, week AS Week FROM GRID_DAYS WHERE grid_id = @grid_id",
                    new { grid_id = grid.Id });
                if (DayHelpers.GetPriorityDay(days, date) is GridDayRow day)
                    return day;
            }
            return null;
        }

        /// <summary>Block id as the program builds it: yyyy.MM.dd_HH_{type letter}{place of the type in the hour, two digits}.</summary>
        private static string BlockId(DateTime date_with_hour, int type, int position)
        {
            var letter = type switch { 0x1 => "C", 0x2 => "N", 0x4 => "P", 0x10 => "M", 0x40000000 => "B", _ => "U" };
            return $"{date_with_hour.ToString("yyyy.MM.dd_HH", CultureInfo.InvariantCulture)}_{letter}{position:00}";
        }

        private static bool TryGetDate(HttpRequest request, out DateTime date)
        {
            return DateTime.TryParseExact(request.Headers[MEDIA_PLAN_DATE_HEADER], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private async Task<SqlConnection> OpenAsync()
        {
            var connection = new SqlConnection(_settings.ConnectionString);
            await connection.OpenAsync();
            return connection;
        }
    }
}
