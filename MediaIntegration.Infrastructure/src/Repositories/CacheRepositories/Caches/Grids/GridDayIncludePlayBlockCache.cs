/*
 * Caches grid days by id, each with the clock positions, clocks, grid blocks and play blocks
 * joined under it, on top of the trackable base. The constructor hands the five dependent tables
 * to that base. The base refreshes days through the stamp comparison chosen here. Both reads go to
 * GridIncludeGridDayCache.ReadDayClocksWithBlocksFromDbAsync: a full SELECT * for loading, and a
 * narrow query returning only ids, grid_id and stamps for state checks. Each read bumps its test
 * counter.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.DtoModels.Grids.Helpers;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids
{
    /// <summary>
    /// Grid days by id, each with its clock positions, clocks, grid blocks and play blocks; read the
    /// same way as the days of GridIncludeGridDayCache.
    /// </summary>
    public class GridDayIncludePlayBlockCache : BaseTrackableCache<GridDayDto>
    {
        public override string CacheName => "GridDayIncludePlayBlockCache";

        /// <summary>
        /// The base receives these tables as the ones this cache depends on, so every table in a
        /// day's tree is listed.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables =
        {
            PelrodexTable.GridDays,
            PelrodexTable.GridClockPos,
            PelrodexTable.GridClocks,
            PelrodexTable.GridBlocks,
            PelrodexTable.PlayBlocks
        };

        public GridDayIncludePlayBlockCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker)
            : base(config, mapper, table_change_checker, DependentTables)
        {
        }

        /// <summary>
        /// A day is reloaded when a stamp anywhere in its tree differs, and dropped when the
        /// database no longer returns it.
        /// </summary>
        protected override Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(IReadOnlyDictionary<int, CacheItem<GridDayDto>> cache, SqlConnection connection, DbTransaction transaction)
        {
            // The base's shared overload does the work; this override only supplies the extended
            // stamp comparer.
            return CheckDbStateAsync(cache, connection, transaction, GridCompareHelper.CompareStampExtended);
        }

        protected override async Task<List<GridDayDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Every join is an inner join, so a day with no clock position, clock, grid block or
            // play block yields no rows and is not returned at all, not even as an empty day.
            var result = await GridIncludeGridDayCache.ReadDayClocksWithBlocksFromDbAsync(Mapper, @"
                SELECT *
                FROM GRID_DAYS as d
                         JOIN GRID_CLOCK_POS as cp ON cp.day_id = d.id
                         JOIN GRID_CLOCKS as c ON cp.clock_id = c.id
                         JOIN GRID_BLOCKS as b ON b.clock_id = c.id
                         JOIN PLAY_BLOCKS as pb ON b.play_block_id = pb.id
                WHERE d.id IN @ids
            ", ids, connection, transaction);

            // Interlocked keeps the count exact if reads overlap.
            Interlocked.Increment(ref TestReadDbItemsCount);
            return result.ToList();
        }

        protected override async Task<List<GridDayDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // The joins match the full read, so the stamp tree has the same shape as a loaded day
            // and can be compared node by node.
            var result = await GridIncludeGridDayCache.ReadDayClocksWithBlocksFromDbAsync(Mapper, @"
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
                WHERE d.id IN @ids
            ", ids, connection, transaction);

            Interlocked.Increment(ref TestReadDbStampCount);
            return result.ToList();
        }
    }
}
