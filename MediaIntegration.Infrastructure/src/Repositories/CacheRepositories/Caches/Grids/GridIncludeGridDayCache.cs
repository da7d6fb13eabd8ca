/*
 * Caches grid models together with their days, clock positions, clocks, blocks and play blocks.
 * Only grids joined through networks and schedules to an ApiUser_Schedules row are loaded.
 * CheckDbStateAsync reads a stamp-only copy of every such grid and compares it with the cached
 * models to choose which ids to refresh and which to delete; ReadDbItemsAsync then loads full rows
 * for given ids. Both reads go through ReadGridsExtendedFromDbAsync, which reads grids first and
 * then attaches their days. The lookup methods at the end filter the cached models in memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.DtoModels.Grids.Helpers;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids
{
    public class GridIncludeGridDayCache : BaseTrackableCache<GridDto>
    {
        public override string CacheName { get => "GridIncludeGridDayCache"; }

        /// <summary>
        /// Handed to the base class with the change checker; it lists the tables the cached model
        /// is built from, the same ones the queries below join.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables = new[]
        {
            PelrodexTable.Networks,
            PelrodexTable.Schedules,
            PelrodexTable.ApiUserSchedules,
            PelrodexTable.Grids,
            PelrodexTable.GridDays,
            PelrodexTable.GridClockPos,
            PelrodexTable.GridClocks,
            PelrodexTable.GridBlocks,
            PelrodexTable.PlayBlocks
        };

        public GridIncludeGridDayCache(
            ApiServiceConfig config, 
            IMapper mapper, 
            IDbTableRowChangeChecker table_change_checker) : base(config, mapper, table_change_checker, DependentTables)
        {
            // The stamp read finds every linked grid by itself, so the check runs even while the
            // cache is empty, and grids stay cached however long nobody asks for them.
            IgnoreZeroCountCheck = true;
            IgnoreModelLifeTime = true;
        }


        protected override async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(IReadOnlyDictionary<int, CacheItem<GridDto>> cache, Microsoft.Data.SqlClient.SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            // The stamp query for grids has no id filter, so this returns every linked grid in the
            // database, including ones the cache has never held.
            var read_db_stamp_items = await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction);
            // Keeps one entry per grid id for the lookups below.
            var db_stamp_state = read_db_stamp_items.GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First());
            var to_insert_update_ids = new List<int>();

            // A grid in the database but not in the cache is new and must be loaded.
            foreach (var db_grid in read_db_stamp_items)
            {
                if (!cache.ContainsKey(db_grid.Id))
                    to_insert_update_ids.Add(db_grid.Id);
            }

            foreach (var cached_grid in cache)
            {
                // A cached grid whose id is gone from the database is listed here and also in the
                // delete list below. Otherwise CompareStampExtended decides whether the grid or
                // any nested item has changed.
                if (!db_stamp_state.TryGetValue(cached_grid.Key, out var item) || 
                    !GridCompareHelper.CompareStampExtended(item, cached_grid.Value.Model))
                {
                    to_insert_update_ids.Add(cached_grid.Key);
                }
            }
            
            var to_delete_ids = cache.Keys.Where(id => !db_stamp_state.ContainsKey(id)).ToList();
            return (to_insert_update_ids.Distinct().ToList(), to_delete_ids);
        }

        /// <summary>
        /// DISTINCT collapses the repeated grid rows the schedule joins produce. Because the joins
        /// are inner joins, a grid without a linked schedule is not returned, and a day or clock
        /// position without a clock, block or play block is left out of the second query.
        /// </summary>
        protected override async Task<List<GridDto>> ReadDbItemsAsync(IEnumerable<int> ids, Microsoft.Data.SqlClient.SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            // read grids
            return await ReadGridsExtendedFromDbAsync(ids, connection, transaction, @"
                SELECT DISTINCT G.* 
                FROM GRIDS as G
                         JOIN NETWORKS N on G.network_id = N.id
                         JOIN SCHEDULES S on N.id = S.network_id
                         JOIN ApiUser_Schedules AUS on S.id = AUS.scheduleId
                WHERE G.id IN @ids
            ", @"
                SELECT *
                FROM GRID_DAYS as d
                         JOIN GRID_CLOCK_POS as cp ON cp.day_id = d.id
                         JOIN GRID_CLOCKS as c ON cp.clock_id = c.id
                         JOIN GRID_BLOCKS as b ON b.clock_id = c.id
                         JOIN PLAY_BLOCKS as pb ON b.play_block_id = pb.id
                WHERE d.grid_id IN @ids
            ");
        }

        /// <summary>
        /// Only id and stamp columns are read at each level. Each group must begin with its id
        /// column, because Dapper's default multi-map split starts a new object at each column
        /// named id.
        /// </summary>
        protected override async Task<List<GridDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, Microsoft.Data.SqlClient.SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            // read grids
            return await ReadGridsExtendedFromDbAsync(ids, connection, transaction, @"
                SELECT DISTINCT G.id, G.stamp 
                FROM GRIDS as G
                         JOIN NETWORKS N on G.network_id = N.id
                         JOIN SCHEDULES S on N.id = S.network_id
                         JOIN ApiUser_Schedules AUS on S.id = AUS.scheduleId
            ", @"
                SELECT d.id,
                       d.grid_id,
                       d.stamp,
                       cp.id,
                       cp.stamp,
                       c.id,
                       c.stamp,
                       b.id,
                       b.stamp,
                       pb.id,
                       pb.stamp
                FROM GRID_DAYS as d
                         JOIN GRID_CLOCK_POS as cp ON cp.day_id = d.id
                         JOIN GRID_CLOCKS as c ON cp.clock_id = c.id
                         JOIN GRID_BLOCKS as b ON b.clock_id = c.id
                         JOIN PLAY_BLOCKS as pb ON b.play_block_id = pb.id
                WHERE d.grid_id IN @ids
            ");
        }


        /// <summary>
        /// Read grids and all it's days with blocks
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="grids_query"></param>
        /// <param name="grid_days_query"></param>
        /// <returns></returns>
        private async Task<List<GridDto>> ReadGridsExtendedFromDbAsync(
            IEnumerable<int> ids, Microsoft.Data.SqlClient.SqlConnection connection, System.Data.Common.DbTransaction transaction,
            string grids_query, string grid_days_query)
        {
            // Days are read for the grids actually found, not for the ids passed in. With the
            // unfiltered stamp query this covers every linked grid.
            var grids = await ReadGridsFromDbAsync(grids_query,ids, connection, transaction);
            var grid_dictionary = grids.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.FirstOrDefault());
            
            var grid_days = await ReadDayClocksWithBlocksFromDbAsync(Mapper, grid_days_query, grid_dictionary.Keys, connection, transaction);
            foreach (var grid_day in grid_days)
            {
                // Days whose grid was not returned are dropped, and the GridDays list is created
                // only when a grid gets its first day.
                if (grid_dictionary.TryGetValue(grid_day.GridId, out var grid))
                {
                    grid.GridDays ??= new List<GridDayDto>();
                    grid.GridDays.Add(grid_day);
                }
            }
            // Counts each extended read, both stamp-only and full. The increment is atomic, so
            // parallel reads each add one.
            Interlocked.Increment(ref TestReadDbItemsCount);
            // Sorted by id, so the same data always comes back in the same order.
            return grid_dictionary.Values.OrderBy(x => x.Id).ToList();
        }

        private async Task<IEnumerable<GridDto>> ReadGridsFromDbAsync(string query, IEnumerable<int> ids, Microsoft.Data.SqlClient.SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            // Dapper expands the ids sequence into the list for IN @ids.
            var db_grids = await connection.QueryAsync<GRIDS>(query, new { ids }, transaction);
            return Mapper.Map<IEnumerable<GridDto>>(db_grids);
        }

      
        /// <summary>
        /// Dapper returns one flat row per block, and it builds new objects for every row. Each
        /// row's day therefore holds one clock position, whose clock holds one block, and the
        /// grouping below merges them.
        /// </summary>
        internal static async Task<IEnumerable<GridDayDto>> ReadDayClocksWithBlocksFromDbAsync(IMapper mapper, string query, IEnumerable<int> ids, Microsoft.Data.SqlClient.SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            // Links the five objects of one row into a chain and returns the day as that row's
            // result.
            GRID_DAYS MapParams(GRID_DAYS d, GRID_CLOCK_POS cp, GRID_CLOCKS c, GRID_BLOCKS b, PLAY_BLOCKS pb)
            {
                b.play_block_ = pb;
                c.GRID_BLOCKS.Add(b);
                cp.clock_ = c;
                d.GRID_CLOCK_POS.Add(cp);
                return d;
            }
            var db_grid_days = (await connection.QueryAsync<GRID_DAYS, GRID_CLOCK_POS, GRID_CLOCKS, GRID_BLOCKS, PLAY_BLOCKS, GRID_DAYS>(query, MapParams, new { ids }, transaction))
                .GroupBy(x => x.id)
                .Select(d_grouping =>
                {
                    // The first row's day object becomes the merged day. Clock positions are then
                    // gathered from every row of that day and grouped by their own id.
                    var d = d_grouping.First();
                    d.GRID_CLOCK_POS = d_grouping
                        .SelectMany(x => x.GRID_CLOCK_POS)
                        .GroupBy(x => x.id)
                        .Select(cp_grouping =>
                        {
                            var cp = cp_grouping.First();
                            // The first row's block is already in the kept clock, so the other
                            // rows are skipped past it. Single() holds because MapParams put
                            // exactly one block into each row's clock. For example, clock position
                            // 3 with blocks 10 and 11 arrives as two rows; the kept clock has
                            // block 10 and gets 11 added.
                            foreach (var b in cp_grouping.Skip(1).Select(x => x.clock_.GRID_BLOCKS.Single()))
                                cp.clock_.GRID_BLOCKS.Add(b);
                            // Blocks are sorted by id, and clock positions and days are sorted the
                            // same way below.
                            cp.clock_.GRID_BLOCKS = cp.clock_.GRID_BLOCKS.OrderBy(x => x.id).ToList();
                            return cp;
                        }).OrderBy(x => x.id).ToList();
                    return d;
                }).OrderBy(x => x.id);

            return mapper.Map<IEnumerable<GridDayDto>>(db_grid_days);
        }


        /// <summary>
        /// Filters the cached models in memory by network and runs no query. The result is lazy and
        /// is evaluated only when enumerated.
        /// </summary>
        public IEnumerable<GridDto> GetGridsAsync(int network_id)
        {
            var list = GetAllLocals().Where(x => x.NetworkId == network_id);
            return list;
        }

        public IEnumerable<GridDayDto> GetGridDaysAsync(int grid_id)
        {
            // Flattens the days of every cached grid, then keeps the days of the given grid.
            var list = GetAllLocals().SelectMany(x => x.GridDays).Where(x => x.GridId == grid_id);
            return list;
        }

        public IEnumerable<GridClockPosDto> GetDayClocksWithBlocksAsync(int grid_day_id)
        {
            // Takes the first cached day with this id. If none matches, an empty sequence is
            // returned instead of null.
            var grid_day = GetAllLocals().SelectMany(x => x.GridDays).FirstOrDefault(x => x.Id == grid_day_id);
            if (grid_day != null)
                return grid_day.GridClockPos;
            return Enumerable.Empty<GridClockPosDto>();
        }
    }
}
