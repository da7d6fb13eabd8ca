/*
 * Keeps a full in-memory copy of the grid tree (grids, days, clock positions, clocks, blocks and
 * play blocks) and rebuilds it only when the six source tables look changed. CheckAndGetGridsAsync
 * reads a row count and highest stamp per table, compares them with the stamps saved at the last
 * reload, and on any difference reloads the whole tree and publishes a new list. Readers get
 * whichever list reference is current, since the list is replaced rather than changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using DataUtils.Common.DataModels;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Infrastructure.DataModels;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches
{

    public class GridsFullCache
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Stamps saved at the last reload, which the next check compares as a whole against a
        /// fresh read.
        /// </summary>
        private List<TableStamp> _tableStamps;
        /// <summary>
        /// Read counters, raised with Interlocked; this class raises only TestReadDbItemsCount.
        /// </summary>
        public int TestReadDbItemsCount;
        public int TestReadDbStampCount;

        // Use CopyOn write strategy
        private volatile IReadOnlyList<GridDto> _grids = new List<GridDto>();

        public GridsFullCache(IMapper mapper)
        {
            _mapper = mapper;
        }

        /// <summary>
        /// Both the stamp check and any reload run on the caller's connection.
        /// </summary>
        public async Task<IReadOnlyList<GridDto>> CheckAndGetGridsAsync(SqlConnection connection)
        {
            // typical cost is 6 request by average of 3 rows
            var (is_changed, new_table_stamps) = await CheckDbChangedAsync(connection);
            if (!is_changed)
                return _grids;

            // swap readonly lists
            var grids = await ReadAllGridsFromDbAsync(connection, _mapper);
            // ToList builds the list before the field is set, so readers never enumerate the lazy
            // mapped sequence.
            _grids = grids.ToList();
            // Stamps are stored only after the reload; if the reload fails, or another caller
            // checks while it runs, the next check still sees the change and reloads.
            _tableStamps = new_table_stamps;

            Interlocked.Increment(ref TestReadDbItemsCount);
            return _grids;
        }

        private async Task<(bool is_changed, List<TableStamp> new_table_stamps)> CheckDbChangedAsync(SqlConnection connection)
        {
            var new_table_stamps = await ReadTableStamps(connection);

            // A difference in either value for any table counts as a change; for example, deleting
            // a row lowers Count even when MAX(stamp) stays the same.
            var is_changed = !_tableStamps.IsEqualTo(new_table_stamps);

            return (is_changed, new_table_stamps);
        }

        public static async Task<List<TableStamp>> ReadTableStamps(SqlConnection connection)
        {
            // typical cost 6 request by average 3 rows
            var query = @"
                SELECT COUNT(id) AS Count, CAST(MAX(stamp) AS BIGINT) AS STAMP FROM GRIDS;
                SELECT COUNT(id) AS Count, CAST(MAX(stamp) AS BIGINT) AS STAMP FROM GRID_DAYS;
                SELECT COUNT(id) AS Count, CAST(MAX(stamp) AS BIGINT) AS STAMP FROM GRID_CLOCK_POS;
                SELECT COUNT(id) AS Count, CAST(MAX(stamp) AS BIGINT) AS STAMP FROM GRID_CLOCKS;
                SELECT COUNT(id) AS Count, CAST(MAX(stamp) AS BIGINT) AS STAMP FROM GRID_BLOCKS;
                SELECT COUNT(id) AS Count, CAST(MAX(stamp) AS BIGINT) AS STAMP FROM PLAY_BLOCKS;
            ";

            var multi_result = await connection.QueryMultipleAsync(query);

            var table_stamps = new List<TableStamp>(capacity: 6);

            // Reads the six result sets in query order; a null row is skipped rather than added.
            for (int i = 0; i < 6; i++)
            {
                var table_stamp =
                    multi_result.Read<TableStamp>(buffered: true).FirstOrDefault();

                if (table_stamp != null)
                    table_stamps.Add(table_stamp);
            }

            return table_stamps;
        }

        public static async Task<IEnumerable<GridDto>> ReadAllGridsFromDbAsync(SqlConnection connection, IMapper mapper)
        {
            string query = @"
                SELECT *
                FROM GRIDS AS g
                     LEFT JOIN GRID_DAYS AS d ON g.id = d.grid_id
                     JOIN GRID_CLOCK_POS AS cp ON cp.day_id = d.id
                     JOIN GRID_CLOCKS AS c ON cp.clock_id = c.id
                     JOIN GRID_BLOCKS AS b ON b.clock_id = c.id
                     JOIN PLAY_BLOCKS AS pb ON b.play_block_id = pb.id
                ";

            // Dapper cuts each joined row into six objects at the Id columns, and the map links
            // them into one chain, so each returned GRIDS holds one day, one position, one clock
            // and one block; the grouping below merges those chains back into a tree.
            var grids = (await connection.QueryAsync<GRIDS, GRID_DAYS, GRID_CLOCK_POS, GRID_CLOCKS, GRID_BLOCKS, PLAY_BLOCKS, GRIDS>(query, (g, d, cp, c, b, pb) =>
            {
                b.play_block_ = pb;
                c.GRID_BLOCKS.Add(b);
                cp.clock_ = c;
                d.GRID_CLOCK_POS.Add(cp);
                g.GRID_DAYS.Add(d);
                return g;
            }, splitOn: "Id"))
                .GroupBy(x => x.id)
                .Select(grid_grouping =>
                {
                    // The first object of each id group is reused, and its days are replaced by
                    // the merged days from every row of that grid.
                    var grid = grid_grouping.First();
                    grid.GRID_DAYS = grid_grouping.SelectMany(x => x.GRID_DAYS)
                        .GroupBy(x => x.id)
                        .Select(day_grouping =>
                        {
                            var day = day_grouping.First();

                            // Clock positions keep their row order, while days and blocks are
                            // sorted by id.
                            day.GRID_CLOCK_POS = day_grouping.SelectMany(x => x.GRID_CLOCK_POS)
                                .GroupBy(x => x.id)
                                .Select(cp_grouping =>
                                {
                                    var cp = cp_grouping.First();
                                    // Single holds because each row's clock carries exactly the
                                    // one block added in the map step.
                                    cp.clock_.GRID_BLOCKS = cp_grouping.Select(x => x.clock_.GRID_BLOCKS.Single())
                                        .OrderBy(x => x.id).ToList();

                                    return cp;
                                }).ToList();

                            return day;
                        }).OrderBy(x => x.id).ToList();

                    return grid;
                }).OrderBy(x => x.id);

            return mapper.Map<IEnumerable<GridDto>>(grids);
        }

    }

}
