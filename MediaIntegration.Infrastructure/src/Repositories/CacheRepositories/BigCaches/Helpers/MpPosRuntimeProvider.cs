/*
 * Reads one row per media-plan position and phonogram for a date range and a set of schedules,
 * each with the spot's computed runtime. Each row is reshaped into a DTO that splits the position
 * time into a date and an hour. ReadAllMpPosRuntimeAsync loads every schedule id and hands them to
 * ReadMpPosRuntimeAsync, so both paths run the same query and mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Helpers {
    /// <summary>
    /// Row returned to callers. Date keeps only the day and Hour only the hour of the position's
    /// time, so minutes and seconds are dropped.
    /// </summary>
    public class MpPosRuntimeDto {
        public int NetworkId { get; set; }

        public int ScheduleId { get; set; }

        public DateTime Date { get; set; }

        public int Hour { get; set; }

        public int BlockNumber { get; set; }

        public int BlockType { get; set; }

        public int BlockTypePosition { get; set; }

        public int SpotRuntime { get; set; }
    }

    public static class MpPosRuntimeProvider {
        /// <summary>
        /// Property names match the query's column aliases, which is how Dapper fills them. The
        /// selected mp_pos.id has no matching property, so it is not mapped.
        /// </summary>
        private class MpPosRuntimeDataModel {
            public int network_id { get; set; }

            public int schedule_id { get; set; }

            public DateTime date { get; set; }

            public short block_number { get; set; }

            public int block_type { get; set; }

            public int block_type_position { get; set; }

            public int spot_runtime { get; set; }

            /// <summary>
            /// A position at 14:45 on some day gives Date as midnight of that day and Hour 14.
            /// block_number widens from short to int.
            /// </summary>
            public MpPosRuntimeDto ToDto() {
                return new MpPosRuntimeDto {
                    NetworkId = network_id,
                    ScheduleId = schedule_id,
                    Date = date.Date,
                    Hour = date.Hour,
                    BlockNumber = block_number,
                    BlockType = block_type,
                    BlockTypePosition = block_type_position,
                    SpotRuntime = spot_runtime,
                };
            }
        }

        /// <summary>
        /// spot_runtime depends on the phonogram row's type. A linked ph record's length is
        /// (SmplSize - Ph_Start - Ph_Stop - StartThis - StartNext) * 1000.0 / Freq, or 0 when Freq
        /// is 0; SmplSize 480000, all trims 0 and Freq 48000 give 10000. Type 0 uses its ph record.
        /// Type 2 uses its own duration when ph_id is null and the ph length otherwise. Type 1 sums
        /// that same choice over child rows whose parent_id is this row within the same media plan.
        /// </summary>
        private const string MP_POS_RUNTIME_QUERY = @"
SELECT mp_pos.id,
       mp.network_id       AS network_id,
       mp.schedules_id     AS schedule_id,
       mp_pos.date         AS date,
       mp_pos.block_number AS block_number,
       mp_pos.type         AS block_type,
       mp_pos.position     AS block_type_position,
       (SELECT CASE
                   WHEN mp_ph.type = 0 THEN (SELECT (SELECT CASE
                                                                WHEN ph.Freq = 0 THEN 0
                                                                ELSE ((ph.SmplSize - ph.Ph_Start - ph.Ph_Stop - ph.StartThis - ph.StartNext) * 1000.0) / ph.Freq END)
                                             FROM ph
                                             WHERE ph.id = mp_ph.ph_id)
                   WHEN mp_ph.type = 1 THEN
                       (
                           SELECT SUM(sel_summ.runtime)
                           FROM (
                                    SELECT (SELECT CASE
                                                       WHEN tmp_phs.ph_id IS NULL THEN tmp_phs.duration
                                                       ELSE (SELECT (
                                                                        SELECT CASE
                                                                                   WHEN ph.Freq = 0 THEN 0
                                                                                   ELSE ((ph.SmplSize - ph.Ph_Start - ph.Ph_Stop - ph.StartThis - ph.StartNext) * 1000.0) / ph.Freq END) AS runtime
                                                             FROM ph
                                                             WHERE ph.id = tmp_phs.ph_id)
                                                       END) AS runtime
                                    FROM mp_phonograms AS tmp_phs
                                    WHERE tmp_phs.parent_id = mp_ph.id
                                      AND tmp_phs.mediaplan_id = mp_ph.mediaplan_id
                                ) sel_summ
                       )
                   WHEN mp_ph.type = 2 THEN (SELECT CASE
                                                        WHEN mp_ph.ph_id IS NULL
                                                            THEN mp_ph.duration
                                                        ELSE ((SELECT (SELECT CASE
                                                                                  WHEN ph.Freq = 0 THEN 0
                                                                                  ELSE ((ph.SmplSize - ph.Ph_Start - ph.Ph_Stop - ph.StartThis - ph.StartNext) * 1000.0) / ph.Freq END)
                                                               FROM ph
                                                               WHERE ph.id = mp_ph.ph_id)) END)
                   END)    AS spot_runtime
FROM mp_phonograms AS mp_ph
         INNER JOIN mp_positions AS mp_pos ON mp_ph.mediaplan_id = mp_pos.mediaplans_id
         INNER JOIN mp_mediaplans mp ON mp_pos.mediaplans_id = mp.id
WHERE @date_begin <= mp_pos.date
  AND mp_pos.date <= @date_end
  AND mp.ignoreByMediaPlaner = 0
  AND mp_ph.plan_number = mp_pos.plan_number
  AND mp_ph.mediaplan_id IN (SELECT id
                             FROM mp_mediaplans AS mp
                             WHERE schedules_id IN @schedule_ids
                                OR (mp.schedules_id = -1 AND exists(SELECT id
                                                                    FROM mp_mediaplan_scheds AS mp_sch
                                                                    WHERE mp_sch.schedule_id IN @schedule_ids
                                                                      AND mp_sch.mediaplan_id = mp.id)))
ORDER BY network_id, schedules_id, date, block_number
            ";

        /// <summary>
        /// Both date bounds are inclusive, and plans flagged ignoreByMediaPlaner are skipped. A
        /// plan qualifies when its schedules_id is in schedule_ids, or when it is -1 and
        /// mp_mediaplan_scheds links it to one of them; such plans report schedule_id -1. Dapper
        /// expands the list into one parameter per id.
        /// </summary>
        public static async Task<IEnumerable<MpPosRuntimeDto>> ReadMpPosRuntimeAsync(SqlConnection connection, List<int> schedule_ids, DateTime date_begin, DateTime date_end) {
            var data = await connection.QueryAsync<MpPosRuntimeDataModel>(
                MP_POS_RUNTIME_QUERY,
                new {
                    schedule_ids, date_begin, date_end
                });
            // ToList holds the rows, but Select is deferred, so each enumeration of the result
            // builds new DTO objects.
            return data.ToList().Select(x => x.ToDto());
        }

        /// <summary>
        /// The same rows for the plans of every schedule.
        /// </summary>
        public static async Task<IEnumerable<MpPosRuntimeDto>> ReadAllMpPosRuntimeAsync(SqlConnection connection, DateTime date_begin, DateTime date_end) {
            // Passing every schedule id also admits plans with schedules_id -1 that are linked to
            // any schedule through mp_mediaplan_scheds.
            var schedule_ids = (await connection.QueryAsync<int>("SELECT id FROM SCHEDULES")).ToList();
            return await ReadMpPosRuntimeAsync(connection, schedule_ids, date_begin, date_end);
        }
    }
}
