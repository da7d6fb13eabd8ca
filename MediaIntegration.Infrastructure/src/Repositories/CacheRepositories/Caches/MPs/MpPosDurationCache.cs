/*
 * Serves per-day duration lists for a schedule and goes to SQL Server only for days not already
 * cached. Both public overloads end in the private one. It truncates dates to midnight and looks
 * each up in the schedule's DateItemListCache, which is created on first use and kept per schedule
 * id. It then queries the database once for the remaining days and writes those results into both
 * the result and the cache. Days with no database rows are never cached, so they stay null in the
 * result and are queried again on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataUtils.Common.Sql;
using Dapper;
using MediaIntegration.Application.Configs;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public class MpPosDurationCache
    {
        private readonly ApiServiceConfig _config;

        private readonly ConcurrentDictionary<int, DateItemListCache<MpPosDurationDto>> _scheduleCache = new ConcurrentDictionary<int, DateItemListCache<MpPosDurationDto>>();

        public MpPosDurationCache(ApiServiceConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// If end falls exactly one calendar day before start, the count is zero and nothing is
        /// read. Two or more days before makes the count negative, and Enumerable.Range throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public async Task<IDictionary<DateTime, List<MpPosDurationDto>>> GetMpPosDurationsAsync(int schedule_id, DateTime start, DateTime end)
        {
            // Inclusive of both ends and counted in calendar days: start 1st 18:00, end 2nd 06:00
            // gives the 1st and 2nd.
            var range_dates = Enumerable.Range(0, 1 + end.Date.Subtract(start.Date).Days).Select(offset => start.AddDays(offset));
            return await GetMpPosDurationsAsync(schedule_id, range_dates);
        }

        public async Task<IDictionary<DateTime, List<MpPosDurationDto>>> GetMpPosDurationsAsync(int schedule_id, IEnumerable<DateTime> dates)
        {
            // The factory may run more than once under concurrency, but only one instance is
            // stored for the id.
            var schedule_cache = _scheduleCache.GetOrAdd(schedule_id, i => new DateItemListCache<MpPosDurationDto>(schedule_id));
            return await GetMpPosDurationsAsync(schedule_cache, schedule_id, dates);
        }

        private async Task<IDictionary<DateTime, List<MpPosDurationDto>>> GetMpPosDurationsAsync(DateItemListCache<MpPosDurationDto> cache, int schedule_id, IEnumerable<DateTime> dates)
        {
            // Keys are truncated to the date before lookup, matching how entries are stored. Two
            // input times on the same day produce a duplicate key, and ToDictionary throws
            // ArgumentException.
            var result = dates.Select(x => x.Date).ToDictionary(x => x, cache.GetOrDefault);

            var not_loaded_dates = result.Where(x => x.Value == null).Select(x => x.Key).ToList();
            
            // All uncached days go into one query. The returned dictionary holds only days that
            // had rows.
            var missed_dates = await ReadFromDbAsync(schedule_id, not_loaded_dates);

            foreach (var kvp in missed_dates)
            {
                result[kvp.Key] = kvp.Value;
                cache.Set(kvp.Key, kvp.Value);
            }

            return result;
        }

        private async Task<Dictionary<DateTime, List<MpPosDurationDto>>> ReadFromDbAsync(int schedule_id, List<DateTime> dates)
        {
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);

            // Runtime is (SmplSize minus the four trim columns) × 1000 / Freq, so 88200 with no
            // trims at 44100 gives 2000; a Freq of 0 yields 0 instead of dividing by zero.
            // Mediaplans qualify when bound directly to the schedule, or when their schedules_id
            // is -1 and an mp_mediaplan_scheds row links them to it. Rows are then grouped by
            // their truncated date to match the cache keys.
            var dtos_by_dates = (await connection.QueryAsync<MpPosDurationDataModel>(@"
                SELECT mp_pos.id, mp_pos.date, mp_pos.block_number,
                       (SELECT CASE
                                   WHEN ph.Freq = 0
                                       THEN 0
                                   ELSE 
                                        (((ph.SmplSize - ph.Ph_Start - ph.Ph_Stop - ph.StartThis - ph.StartNext) * 1000.0) / ph.Freq) 
                                   END) AS spot_runtime
                FROM mp_phonograms AS mp_ph
                         INNER JOIN ph ON ph.id = mp_ph.ph_id
                         INNER JOIN mp_positions AS mp_pos ON mp_ph.mediaplan_id = mp_pos.mediaplans_id
                WHERE CAST(mp_pos.date AS date) IN @dates
                  AND mp_ph.plan_number = mp_pos.plan_number
                  AND mp_ph.mediaplan_id IN (SELECT id
                                             FROM mp_mediaplans AS mp
                                             WHERE schedules_id = @schedule_id
                                                OR (mp.schedules_id = -1 AND exists(SELECT id
                                                                                    FROM mp_mediaplan_scheds AS mp_sch
                                                                                    WHERE mp_sch.schedule_id = @schedule_id
                                                                                      AND mp_sch.mediaplan_id = mp.id)))
            ", new { schedule_id, dates }))
                .Select(x => x.ToDto())
                .GroupBy(x => x.Date)
                .ToDictionary(gr => gr.Key, gr => gr.ToList());

            return dtos_by_dates;
        }

        private class MpPosDurationDataModel
        {
            public int id { get; set; }
            public DateTime date { get; set; }
            public short block_number { get; set; }
            public int spot_runtime { get; set; }

            /// <summary>
            /// Splits the row's timestamp into a midnight Date and an Hour, which lets the caller
            /// group rows by calendar day.
            /// </summary>
            public MpPosDurationDto ToDto()
            {
                return new MpPosDurationDto
                {
                    Id = id,
                    Date = date.Date,
                    Hour = date.Hour,
                    BlockNumber = block_number,
                    SpotRuntime = spot_runtime
                };
            }
        }
    }
}
