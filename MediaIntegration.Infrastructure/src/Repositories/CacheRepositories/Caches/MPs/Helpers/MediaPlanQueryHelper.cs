/*
 * Static Dapper helpers that read and write media plans, their positions and their phonograms on a
 * connection supplied by the caller; most of them take a DbTransaction so several calls can share
 * one unit of work. Plan locking uses rows in locked_objects named after the plan's name, an
 * underscore and its id. A lock expires once its last_update is more than two minutes old, and
 * each query that touches locks deletes expired rows first. The grid helpers turn a date-hour, a
 * block type and an index among blocks of that type into grid block, clock, time and duration
 * values through IGridRepository. The write helpers apply adds, updates and deletes, then read
 * back all of the plan's rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using MediaIntegration.Application.DtoModels.Mp;
using CommonUtils.Models;
using System.Xml.Linq;
using CommonUtils.Helpers.Collections;
using Dapper;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.Repositories;
using System.Data.Common;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.Helpers;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
    /// <summary>
    /// Holds no state; each method works only on the connection, transaction, mapper or repository
    /// passed to it.
    /// </summary>
    public static class MediaPlanQueryHelper
    {
        public static async Task<Boolean> CheckMediaPlanDbObjectUnlockAsync(int media_plan_id, SqlConnection connection, DbTransaction transaction = null)
        {
            // DATEDIFF counts whole seconds, so a lock last refreshed 121 seconds ago is deleted
            // and one refreshed 120 seconds ago is kept.
            const int time_offset = 2 * 60; // 2 minutes
            var count = await connection.ExecuteScalarAsync<int>(@"
                DELETE
                FROM locked_objects
                WHERE DATEDIFF(second, last_update, GETDATE()) > @time_offset

                DECLARE @obj_name NVARCHAR(1024) = (SELECT (name + '_' + CONVERT(NVARCHAR, id))
                              FROM mp_mediaplans
                              WHERE id = @media_plan_id);

                SELECT COUNT(*)
                FROM locked_objects
                WHERE obj_name = @obj_name
            ", new { media_plan_id, time_offset }, transaction);

            return count == 0;
        }

        /// <summary>
        /// Takes or refreshes a plan's lock. After purging expired locks, it updates last_update
        /// and owner_name on an existing row, or inserts a new row if there is none. An existing
        /// row is refreshed whatever its current owner_name, so repeated calls act as the
        /// keep-alive that stops the two-minute purge from removing a held lock. No transaction is
        /// passed to this call.
        /// </summary>
        public static async Task SetMediaPlanDbObjectLockAsync(
            ApiUserDto api_user,
            int media_plan_id, SqlConnection connection)
        {
            // The stored owner_name is this caption followed by the server's GETDATE converted to
            // NVARCHAR, for example ApiUser(7)_ followed by the current date text.
            string api_user_caption = $"ApiUser({api_user.Id})_";
            const int time_offset = 2 * 60; // 2 minutes
            await connection.ExecuteAsync(@"
                --check leak
                DELETE
                FROM locked_objects
                WHERE DATEDIFF(second, last_update, GETDATE()) > @time_offset

                DECLARE @obj_name NVARCHAR(1024) = (SELECT (name + '_' + CONVERT(NVARCHAR, id))
                              FROM mp_mediaplans
                              WHERE id = @media_plan_id);

                IF exists(SELECT *
                          FROM locked_objects
                          WHERE obj_name = @obj_name)
                    BEGIN
                        UPDATE locked_objects 
                        SET last_update=GETDATE(), owner_name=@owner_name + CONVERT (NVARCHAR, GETDATE()) 
                        WHERE obj_name = @obj_name
                    END
                ELSE
                    BEGIN
                        INSERT INTO locked_objects (obj_name, last_update, owner_name) 
                        VALUES (@obj_name, GETDATE(), @owner_name + CONVERT (NVARCHAR, GETDATE()))
                    END
            ", new
            {
                media_plan_id,
                time_offset,
                owner_name = api_user_caption
            });
        }

        /// <summary>
        /// Releases a plan's lock by deleting its row, whoever owns it. The lock name is rebuilt
        /// here the same way as in the check and set methods, so all three must keep the name,
        /// underscore, id format in step.
        /// </summary>
        public static async Task ResetMediaPlanDbObjectLockAsync(int media_plan_id, SqlConnection connection)
        {
            await connection.ExecuteAsync(@"
                DECLARE @obj_name NVARCHAR(1024) = (SELECT (name + '_' + CONVERT(NVARCHAR, id))
                              FROM mp_mediaplans
                              WHERE id = @media_plan_id);

                DELETE
                FROM locked_objects
                WHERE obj_name=@obj_name
            ", new { media_plan_id });
        }

        /// <summary>
        /// Loads one plan row and its phonograms in a single round trip and leaves positions
        /// unloaded. The result sets must be read in the same order as the SELECT statements in the
        /// batch.
        /// </summary>
        public static async Task<MediaPlanDto> GetMediaPlanAsync(
            SqlConnection connection,
            DbTransaction transaction,
            IMapper mapper,
            int media_plan_id)
        {
            var query_result = await connection.QueryMultipleAsync(@"
                SELECT * FROM mp_mediaplans WHERE id = @media_plan_id;
                SELECT * FROM mp_phonograms WHERE mediaplan_id = @media_plan_id;
            ", new { media_plan_id }, transaction);

            var mp_data_model = await query_result.ReadFirstOrDefaultAsync<mp_mediaplans>();
            // ToList materializes the second result set before it is attached to the data model
            // that the mapper then converts.
            mp_data_model.mp_phonograms = (await query_result.ReadAsync<mp_phonograms>()).ToList();

            return mapper.Map<MediaPlanDto>(mp_data_model);
        }
        /// <summary>
        /// Works like GetMediaPlanAsync but also loads every position of the plan. The reads follow
        /// the batch's order: plan, then positions, then phonograms.
        /// </summary>
        public static async Task<MediaPlanDto> GetMediaPlanExtendedAsync(
            IMapper mapper,
            int media_plan_id,
            SqlConnection connection,
            DbTransaction transaction)
        {
            var query_result = await connection.QueryMultipleAsync(@"
                SELECT * FROM mp_mediaplans WHERE id = @media_plan_id;
                SELECT * FROM mp_positions WHERE mediaplans_id = @media_plan_id;
                SELECT * FROM mp_phonograms WHERE mediaplan_id = @media_plan_id; ", new { media_plan_id }, transaction);

            var mp_data_model = await query_result.ReadFirstOrDefaultAsync<mp_mediaplans>();
            mp_data_model.mp_positions = (await query_result.ReadAsync<mp_positions>()).ToList();
            mp_data_model.mp_phonograms = (await query_result.ReadAsync<mp_phonograms>()).ToList();

            return mapper.Map<MediaPlanDto>(mp_data_model);
        }
        /// <summary>
        /// This overload loads only the positions whose ids are in mp_positions_ids and still loads
        /// all phonograms. Dapper expands the list into one parameter per id.
        /// </summary>
        public static async Task<MediaPlanDto> GetMediaPlanExtendedAsync(
            SqlConnection connection,
            DbTransaction transaction, IMapper mapper,
            int media_plan_id,
            List<int> mp_positions_ids)
        {
            var query_result = await connection.QueryMultipleAsync(@"
                SELECT * FROM mp_mediaplans WHERE id = @media_plan_id;
                SELECT * FROM mp_positions WHERE mediaplans_id = @media_plan_id AND id IN @mp_positions_ids;
                SELECT * FROM mp_phonograms WHERE mediaplan_id = @media_plan_id; ",
                new
                {
                    media_plan_id,
                    mp_positions_ids
                }, transaction);

            mp_mediaplans mp_data_model = await query_result.ReadFirstOrDefaultAsync<mp_mediaplans>();
            mp_data_model.mp_positions = (await query_result.ReadAsync<mp_positions>()).ToList();
            mp_data_model.mp_phonograms = (await query_result.ReadAsync<mp_phonograms>()).ToList();

            return mapper.Map<MediaPlanDto>(mp_data_model);
        }

        /// <summary>
        /// Fills in grid details for each block info. Entries are grouped by calendar date, so the
        /// grid day and its clocks are fetched once per day rather than once per entry. Entries
        /// whose day, hour clock or matching block cannot be found come back unchanged.
        /// </summary>
        public static async Task<List<GridBlockInfo>> AddIdToGridBlockInfosAsync(
            IGridRepository grid_repository,
            int network_id,
            IEnumerable<GridBlockInfo> block_infos)
        {
            List<GridBlockInfo> result = block_infos.ToList();
            foreach (var day_block_infos in result.GroupBy(x => x.DateWithHour.Date))
            {
                GridDayDto grid_day = await GridHelper.GetGridDayByDateAsync(grid_repository, network_id, day_block_infos.Key);
                if (grid_day != null)
                {
                    List<GridClockPosDto> grid_clock_with_blocks = (await grid_repository.GetDayClocksWithBlocksAsync(grid_day.Id)).ToList();

                    foreach (GridBlockInfo grid_block_info in day_block_infos)
                    {
                        // Chooses the clock placed at the entry's hour; if no clock has that
                        // HourNum, clock_pos is null and the entry is skipped.
                        GridClockPosDto clock_pos = grid_clock_with_blocks?.FirstOrDefault(x => x.HourNum == grid_block_info.DateWithHour.Hour);
                        GridClockDto grid_clock = clock_pos?.GridClock;
                        // BlockTypePosition is a zero-based index among the clock's blocks of the
                        // entry's type, ordered by BeginTime. ElementAtOrDefault returns null when
                        // the index is past the end. Example: type-2 blocks starting at 0, 600000
                        // and 1800000 ms with position 1 select the block at 600000.
                        GridBlockDto grid_block =
                            grid_clock?.GridBlocks?
                                .Where(x => x.PlayBlock.Type == grid_block_info.BlockType)
                                .OrderBy(x => x.PlayBlock.BeginTime)
                                .ToList()
                                .ElementAtOrDefault(grid_block_info.BlockTypePosition);

                        if (grid_block?.PlayBlock != null)
                        {
                            grid_block_info.GridBlockId = grid_block.Id;
                            // BeginTime is in milliseconds from the start of the clock's hour, so
                            // HourNum 14 with BeginTime 930000 gives a BlockTime of 14:15:30.
                            grid_block_info.BlockTime = TimeSpan.FromHours(clock_pos.HourNum) +
                                                        TimeSpan.FromMilliseconds(grid_block.PlayBlock.BeginTime);
                            grid_block_info.ClockId = grid_clock.Id;
                            grid_block_info.BlockDuration = grid_block.PlayBlock.Duration;
                            grid_block_info.BlockType = grid_block.PlayBlock.Type;
                            // Rebuilds the same type-filtered list, ordered by BeginTime, that was
                            // used to choose the block.
                            List<GridBlockDto> grid_blocks_with_same_type = grid_clock.GridBlocks?
                                .Where(x => x.PlayBlock.Type == grid_block.PlayBlock.Type)
                                .OrderBy(x => x.PlayBlock.BeginTime)
                                .ToList();

                            // Sets the position to the chosen block's index in that list, so it
                            // stays consistent with the block actually stored in GridBlockId.
                            grid_block_info.BlockTypePosition = grid_blocks_with_same_type.IndexOf(grid_block);
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// First sends the entries to SQL Server to compute ReservedTime for each slot, then
        /// resolves grid details the same way as AddIdToGridBlockInfosAsync. The returned objects
        /// are built from the query's rows. Only DateWithHour, BlockType, BlockTypePosition and
        /// ReservedTime carry over from the inputs; other properties of the input objects are not
        /// copied.
        /// </summary>
        public static async Task<List<GridBlockInfo>> AddIdAndDurationToGridBlockInfosAsync(
            IGridRepository grid_repository,
            SqlConnection connection,
            DbTransaction transaction,
            int network_id,
            int schedule_id,
            IEnumerable<GridBlockInfo> block_infos)
        {
            // The batch loads the entries from XML into a temp table with ReservedTime set to 0.
            // It then collects the plans that count for the schedule: those with
            // ignoreByMediaPlaner 0 whose schedules_id equals the schedule, or whose schedules_id
            // is -1 and which have a link row in mp_mediaplan_scheds. For each slot it sums a
            // duration over every pair of a phonogram and a position of those plans that matches
            // the slot's date, type, position and plan_number. Each duration is the net SmplSize
            // (minus Ph_Start, Ph_Stop, StartThis and StartNext) times 1000, divided by Freq.
            // Example: net 441000 with Freq 44100 gives 10000. A Freq of 0 adds 0, and ISNULL
            // turns a slot with no matches into 0. The temp table is dropped both before it is
            // created and at the end, so repeated calls on the same connection do not collide.
            const string query = @"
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
            // Serializes the inputs as a root element with one child per entry, produced by
            // ToBlockInfoElement. The SQL reads the DateWithHour, BlockType and BlockTypePosition
            // attributes of /root/BlockInfo nodes, so the element and attribute names must match.
            string data_xml = new XElement("root",
                    block_infos.Select(x => x.ToBlockInfoElement()))
                    .ToString();

            // The XML is passed as a string parameter and converted to the XML type inside the
            // batch.
            var res = await connection.QueryAsync<GridBlockInfo>(query,
                new { schedule_id, data_xml_string = data_xml }, transaction);

            List<GridBlockInfo> result = res.ToList();
            // This grid lookup repeats the one in AddIdToGridBlockInfosAsync line for line, so a
            // change to either should be made to both.
            foreach (var day_block_infos in result.GroupBy(x => x.DateWithHour.Date))
            {
                GridDayDto grid_day = await GridHelper.GetGridDayByDateAsync(grid_repository, network_id, day_block_infos.Key);
                if (grid_day != null)
                {
                    List<GridClockPosDto> grid_clock_with_blocks =
                        (await grid_repository.GetDayClocksWithBlocksAsync(grid_day.Id)).ToList();

                    foreach (GridBlockInfo grid_block_info in day_block_infos)
                    {
                        GridClockPosDto clock_pos =
                            grid_clock_with_blocks?.FirstOrDefault(x =>
                                x.HourNum == grid_block_info.DateWithHour.Hour);
                        GridClockDto grid_clock = clock_pos?.GridClock;
                        GridBlockDto grid_block =
                            grid_clock?.GridBlocks?
                                .Where(x => x.PlayBlock.Type == grid_block_info.BlockType)
                                .OrderBy(x => x.PlayBlock.BeginTime)
                                .ToList()
                                .ElementAtOrDefault(grid_block_info.BlockTypePosition);

                        // Only entries whose block was found get GridBlockId, BlockTime, ClockId
                        // and BlockDuration set; the rest keep the values read from the query.
                        if (grid_block?.PlayBlock != null)
                        {
                            grid_block_info.GridBlockId = grid_block.Id;
                            grid_block_info.BlockTime = TimeSpan.FromHours(clock_pos.HourNum) +
                                                        TimeSpan.FromMilliseconds(grid_block.PlayBlock.BeginTime);
                            grid_block_info.ClockId = grid_clock.Id;
                            grid_block_info.BlockDuration = grid_block.PlayBlock.Duration;
                            grid_block_info.BlockType = grid_block.PlayBlock.Type;
                            var grid_blocks_with_same_type = grid_clock.GridBlocks?
                                .Where(x => x.PlayBlock.Type == grid_block.PlayBlock.Type)
                                .OrderBy(x => x.PlayBlock.BeginTime)
                                .ToList();

                            grid_block_info.BlockTypePosition = grid_blocks_with_same_type.IndexOf(grid_block);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds phonograms, then deletes phonograms, inside the caller's transaction. It returns
        /// the plan's full phonogram list as it stands afterwards, including rows this call did not
        /// touch.
        /// </summary>
        public static async Task<List<MpPhonogramDto>> UpdateMpPhsAsync(
            SqlConnection connection,
            DbTransaction transaction,
            IMapper mapper,
            int media_plan_id,
            MpPhUpdateQueryConfig mp_ph_query_config)
        {
            //
            // add mp_phs
            //
            List<mp_phonograms> data_models = mapper.Map<IEnumerable<mp_phonograms>>(mp_ph_query_config.MpPhToAdd).ToList();
            bool to_add_mp_ph = data_models.Any();
            if (to_add_mp_ph)
            {
                // Dapper runs the INSERT once for each element of data_models. Every new row gets
                // type 0 and plan_number_pos 1, and the generated ids are not read back until the
                // final SELECT.
                await connection.ExecuteAsync(@"
                INSERT INTO mp_phonograms (ph_id, mediaplan_id, covenantee_id, plan_number, use_planned_duration, type, plan_number_pos)
                VALUES (@ph_id, @mediaplan_id, @covenantee_id, @plan_number, @use_planned_duration, 0, 1);
            ", data_models, transaction);
            }

            //
            // delete mp_phs
            //
            bool to_delete_mp_ph = mp_ph_query_config.ToDelete.Any();
            if (to_delete_mp_ph)
            {
                // Chunks of 2000 keep each expanded IN list under SQL Server's limit of 2100
                // parameters per command.
                foreach (var chunked_ids in mp_ph_query_config.ToDelete.ToChunk(2000))
                {
                    await connection.ExecuteAsync(@"
                    DELETE 
                    FROM mp_phonograms 
                    WHERE id in @ids;
                ", new { ids = chunked_ids }, transaction);
                }
            }

            //
            // get mp_phs
            //
            var get_result = (await connection.QueryAsync<mp_phonograms>(@"
                SELECT * 
                FROM mp_phonograms 
                WHERE mediaplan_id = @media_plan_id;
            ", new { media_plan_id }, transaction));

            // Because this read runs after the adds and deletes in the same transaction, the
            // returned list reflects both.
            return mapper.Map<IEnumerable<MpPhonogramDto>>(get_result).ToList();
        }
        /// <summary>
        /// Inserts positions one at a time so that OUTPUT INSERTED.* returns each new row with its
        /// generated id. Unlike UpdateMpPosAsync, it returns only the inserted rows, and an empty
        /// list when ToAdd is empty. Column first is always written as 0.
        /// </summary>
        public static async Task<List<MpPositionDto>> AddMpPosAsync(
            SqlConnection connection,
            DbTransaction transaction,
            IMapper mapper,
            MpPosUpdateQueryConfig mp_pos_query_config)
        {
            List<mp_positions> data_models = mapper.Map<IEnumerable<mp_positions>>(mp_pos_query_config.ToAdd).ToList();

            bool to_add_mp_pos = data_models.Any();
            if (to_add_mp_pos)
            {
                var query_result = new List<mp_positions>();
                foreach (var data_model in data_models)
                {
                    // Each insert is a separate command; rows for which nothing is returned are
                    // left out of the result.
                    var result = await connection.QuerySingleOrDefaultAsync<mp_positions>(@"
                INSERT INTO mp_positions(mediaplans_id, users_id, date, block_number,
                                         plan_number, grid_block_id, block_time, clock_id,
                                         version, type, position, first, placementMethod, sort_position)
                OUTPUT INSERTED.*
                VALUES (@mediaplans_id, @users_id, @date, @block_number,
                         @plan_number, @grid_block_id, @block_time, @clock_id,
                         @version, @type, @position, 0, @placementMethod, @sort_position); ", data_model, transaction);

                    if (result != null)
                    {
                        query_result.Add(result);
                    }
                }

                return mapper.Map<IEnumerable<MpPositionDto>>(query_result).ToList();
            }
            return new List<MpPositionDto>();
        }
        /// <summary>
        /// Inserts new rows, then updates rows by id, then deletes rows, and returns every position
        /// of media_plan_id as it stands afterwards. New rows get their ids only through that final
        /// read.
        /// </summary>
        public static async Task<List<MpPositionDto>> UpdateMpPosAsync(
            SqlConnection connection,
            DbTransaction transaction,
            IMapper mapper,
            int media_plan_id,
            MpPosUpdateQueryConfig mp_pos_query_config)
        {
            List<mp_positions> data_models = mapper.Map<IEnumerable<mp_positions>>(mp_pos_query_config.ToAdd).ToList();

            bool to_add_mp_pos = data_models.Any();
            if (to_add_mp_pos)
            {
                // This is a batched Dapper insert with no OUTPUT clause, so the new ids are not
                // returned here; first is written as 0.
                await connection.ExecuteAsync(@"
                    INSERT INTO mp_positions(mediaplans_id, users_id, date, block_number,
                                             plan_number, grid_block_id, block_time, clock_id,
                                             version, type, position, first, placementMethod, sort_position)
                     VALUES (@mediaplans_id, @users_id, @date, @block_number,
                             @plan_number, @grid_block_id, @block_time, @clock_id,
                             @version, @type, @position, 0, @placementMethod, @sort_position)
                ", data_models, transaction);
            }

            data_models = mapper.Map<IEnumerable<mp_positions>>(mp_pos_query_config.ToUpdate).ToList();

            bool to_update_mp_pos = data_models.Any();
            if (to_update_mp_pos)
            {
                // Runs once per element and matches rows by @id. It leaves mediaplans_id,
                // users_id, version and first unchanged on the updated rows.
                await connection.ExecuteAsync(@"
                    UPDATE mp_positions
                    SET date            = @date,
                        block_number    = @block_number,
                        plan_number     = @plan_number,
                        grid_block_id   = @grid_block_id,
                        block_time      = @block_time,
                        clock_id        = @clock_id,
                        type            = @type,
                        position        = @position,
                        placementMethod = @placementMethod,
                        sort_position   = @sort_position
                    WHERE id = @id
                ", data_models, transaction);
            }

            // ToDelete holds position objects rather than ids, so the ids are taken out before
            // being chunked into groups of 2000, for the same parameter limit as above.
            List<int> to_delete_mp_pos_ids = mp_pos_query_config.ToDelete.Select(x => x.Id).ToList();
            bool to_delete_mp_pos = to_delete_mp_pos_ids.Any();
            if (to_delete_mp_pos)
            {
                foreach (var chunked_ids in to_delete_mp_pos_ids.ToChunk(2000))
                {
                    await connection.ExecuteAsync(@"
                    DELETE 
                    FROM mp_positions 
                    WHERE id in @ids;
                ", new { ids = chunked_ids }, transaction);
                }
            }

            var get_result = (await connection.QueryAsync<mp_positions>(@"
                SELECT * 
                FROM mp_positions 
                WHERE mediaplans_id = @media_plan_id;
            ", new { media_plan_id }, transaction));

            return mapper.Map<IEnumerable<MpPositionDto>>(get_result).ToList();
        }
        /// <summary>
        /// Overwrites the plan's begin_date, end_date and last_position_changed_time with the given
        /// values and does not check them against each other or against the positions.
        /// </summary>
        public static async Task UpdateMpDatesAsync(
            SqlConnection connection,
            DbTransaction transaction,
            int media_plan_id,
            DateTime begin_date,
            DateTime end_date,
            DateTime last_position_changed_time)
        {
            await connection.ExecuteAsync(@"
                UPDATE mp_mediaplans
                SET begin_date                  = @begin_date,
                    end_date                    = @end_date,
                    last_position_changed_time  = @last_position_changed_time
                WHERE id = @media_plan_id;
            ",
                new
                {
                    media_plan_id,
                    begin_date,
                    end_date,
                    last_position_changed_time
                },
                transaction);
        }
        /// <summary>
        /// Returns the earliest and latest position dates of the plan, in the begin and end order
        /// that UpdateMpDatesAsync takes as parameters. MIN and MAX return NULL when the plan has
        /// no positions, so the fallback is today and tomorrow. Example: positions dated on the 3rd
        /// and the 10th give (3rd, 10th).
        /// </summary>
        public static async Task<(DateTime begin_date, DateTime end_date)> GetMinMaxMpPosDateAsync(
            SqlConnection connection,
            DbTransaction transaction,
            int media_plan_id)
        {
            var query_result = await connection.QueryMultipleAsync(@"
                SELECT MIN(date) FROM mp_positions 
                WHERE mediaplans_id = @media_plan_id;

                SELECT MAX(date) FROM mp_positions 
                WHERE mediaplans_id = @media_plan_id;
            ", new { media_plan_id }, transaction);

            // Each result set holds one row, read in batch order: MIN first, then MAX.
            DateTime begin_date = await query_result.ReadSingleOrDefaultAsync<DateTime?>() ?? DateTime.Today;
            DateTime end_date = await query_result.ReadSingleOrDefaultAsync<DateTime?>() ?? DateTime.Today.AddDays(1);

            return (begin_date, end_date);
        }

        /// <summary>
        /// Releases grid reservations that have run out: plans in Reserved whose reserv_from
        /// plus reserv_term hours lies before now move to New and their reservation fields
        /// are cleared. Returns the ids released.
        /// </summary>
        public static async Task<List<int>> ResetMediaPlansFromReserveAsync(SqlConnection connection)
        {
            // Before releasing, it deletes expired locks using the same two-minute rule, and then
            // it skips any plan that still has a lock row. Only plans whose covenantees_id matches
            // an ApiUsers row are released, and prev_status is set to Reserved. Terms equal to the
            // largest int value are never released. Expiry is compared against the application's
            // DateTime.Now: reserv_from at 10:00 with a reserv_term of 3 is released by any run
            // after 13:00. Positions of released plans get version 0.
            IEnumerable<int> update_res = await connection.QueryAsync<int>(@"
                    DELETE
                    FROM locked_objects
                    WHERE DATEDIFF(second, last_update, GETDATE()) > @time_offset;                

                    DECLARE @id_updated table(id int NOT NULL);

                    UPDATE mp_mediaplans  
                    SET prev_status = @old_status,
                        status = @new_status,
                        reserv_from = NULL, 
                        reserv_term = NULL 	
                    OUTPUT 
	                    INSERTED.id AS id
	                    INTO @id_updated
                    FROM mp_mediaplans as mp
	                    INNER JOIN ApiUsers as api
		                    ON api.covenanteeId = mp.covenantees_id
	                    LEFT OUTER JOIN locked_objects as lock
		                    ON lock.obj_name = (SELECT (mp.name + '_' + CONVERT(NVARCHAR, mp.id)))
                    WHERE 	
	                    obj_name IS NULL AND
	                    status = @old_status AND
	                    reserv_term != 2147483647 AND	
                        (DATEADD(HOUR,reserv_term,reserv_from)) < @datetime;

                    UPDATE mp_positions
                    SET version = @version
                    FROM mp_positions as pos
	                    INNER JOIN @id_updated as ids 
		                    ON pos.mediaplans_id = ids.id
                    WHERE version <> @version;
                    
                    SELECT id FROM @id_updated;
                ", new
            {
                time_offset = 2 * 60, // 2 minutes
                old_status = MediaPlanStatus.Reserved,
                new_status = MediaPlanStatus.New,
                datetime = DateTime.Now,
                version = 0
            });

            // The ids come from the @id_updated table variable, so only plans actually changed by
            // this run are returned.
            return update_res.AsList();
        }
    }
}
