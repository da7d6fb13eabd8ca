/*
 * Keeps a T-SQL batch as a constant for callers to run with @data_xml_string and @schedule_id
 * bound as parameters. The batch loads block slots from the XML into #tmpTable and gathers the
 * schedule's media plans into a table variable. It then sets each slot's ReservedTime to the
 * summed durations of those plans' phonograms at that date, block type and position, and returns
 * one row per slot. #tmpTable is dropped first if it already exists, and dropped again at the end.
 */
namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
    /// <summary>
    ///     Хрянилище запросов связанных с медиапланом
    /// </summary>
    /// <remarks>
    /// Чтобы это можно было использовать в LinQ нужно, чтобы регистр запроса совпадал с регистром написания хранимки
    /// </remarks>
    public static class MediaPlanQueryStorage
    {
        public const string
            GET_POSITION_USED_TIME_QUERY = @"
            -- передать через query params: @data_xml_string, @schedule_id

            IF OBJECT_ID('tempdb..#tmpTable') IS NOT NULL DROP TABLE #tmpTable;
            CREATE TABLE #tmpTable
                (
                    DateWithHour datetime,
                    BlockType    int,
                    BlockTypePosition  smallint,
                    ReservedTime int
                );
            DECLARE @data_xml XML = @data_xml_string;

            INSERT INTO #tmpTable (DateWithHour, BlockType, BlockTypePosition, ReservedTime)
            SELECT CAST(
                           CASE
                               WHEN List.Id.value('@DateWithHour', 'datetime') = ''
                                   THEN NULL
                               ELSE List.Id.value('@DateWithHour', 'datetime')
                               END AS datetime
                       ),
                   List.Id.value('@BlockType', 'int'),
                   List.Id.value('@BlockTypePosition', 'smallint'),
                   0 
            FROM @data_xml.nodes('/root/BlockInfo') AS List(Id);
			
            DECLARE @tmpMpIdTable TABLE
                                  (
                                      id int
                                  );

            INSERT INTO @tmpMpIdTable
            SELECT id
            FROM mp_mediaplans AS mp
            WHERE mp.ignoreByMediaPlaner = 0
              AND (schedules_id = @schedule_id
                OR (mp.schedules_id = -1 AND EXISTS(SELECT id
                                                    FROM mp_mediaplan_scheds AS mp_sch
                                                    WHERE mp_sch.schedule_id = @schedule_id
                                                      AND mp_sch.mediaplan_id = mp.id)));

            UPDATE tmp
            SET ReservedTime =
                    ISNULL((SELECT SUM(dur)
                     FROM (
                              SELECT (SELECT CASE
                                                 WHEN ph.Freq = 0
                                                     THEN 0
                                                 ELSE 
                                                    (((ph.SmplSize - ph.Ph_Start - ph.Ph_Stop - ph.StartThis - ph.StartNext) * 1000.0) / ph.Freq) 
                                                 END) AS dur
                              FROM mp_phonograms AS mp_ph
                                       INNER JOIN PH AS ph ON ph.id = mp_ph.ph_id
                                       INNER JOIN mp_positions AS mp_pos ON mp_ph.mediaplan_id = mp_pos.mediaplans_id
                              WHERE mp_pos.date = tmp.DateWithHour
                                AND mp_pos.type = tmp.BlockType
                                AND mp_pos.position = tmp.BlockTypePosition
                                AND mp_ph.plan_number = mp_pos.plan_number
                                AND mp_ph.mediaplan_id IN (SELECT id FROM @tmpMpIdTable)
                          ) AS d), 0)
            FROM #tmpTable AS tmp;

            SELECT *
            FROM #tmpTable;

            IF OBJECT_ID('tempdb..#tmpTable') IS NOT NULL DROP TABLE #tmpTable;
        ";
    }
}
