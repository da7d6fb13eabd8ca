/*
 * Keeps a cache of networks with their schedules and grids, refreshed by comparing row stamps.
 * CheckDbStateAsync reads only the id and stamp columns for the cached ids, compares them with the
 * cached DTOs, and returns the ids to reload and the ids to drop. ReadDbItemsAsync loads full rows
 * for given ids. Both reads go through ReadFromDbAsync, which turns flat join rows into one
 * network per id with deduplicated child lists ordered by id, so a stamp-only read and a full read
 * can be compared in the same order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Models.Helpers;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids
{
    public class NetworkExpandedCache : BaseTrackableCache<NetworkDto>
    {
        /// <summary>
        /// Changes to these tables must invalidate entries, since each network carries its own
        /// row, its schedules and grids.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables = {PelrodexTable.Networks, PelrodexTable.Schedules, PelrodexTable.Grids};
        public override string CacheName => "NetworkExpandedCache";

        public NetworkExpandedCache(
            ApiServiceConfig config,
            AutoMapper.IMapper mapper,
            IDbTableRowChangeChecker table_change_checker) :
            base(
                config,
                mapper,
                table_change_checker,
                DependentTables)
        {
        }

        protected override async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(
            IReadOnlyDictionary<int, CacheItem<NetworkDto>> cache,
            SqlConnection connection,
            System.Data.Common.DbTransaction transaction)
        {
            // Only the cached keys are queried, so ids that exist in the database but not in the
            // cache never appear here. The grouping keeps one entry per id.
            var db_stamp_state_list = await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction);
            var db_stamp_state = db_stamp_state_list
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First());

            var ids_for_update = new List<int>();
            foreach (var (key, value) in db_stamp_state)
            {
                // A network is reloaded when it is new or when its own, schedule or grid stamps
                // differ in content or order from the cached copy.
                if (!cache.TryGetValue(key, out var old_value) ||
                    !old_value.Model.DtoIsEqualTo(value) ||
                    !old_value.Model.Schedules.DtoListAreEqualTo(value.Schedules) ||
                    !old_value.Model.Grids.DtoListAreEqualTo(value.Grids))
                {
                    ids_for_update.Add(key);
                }
            }

            // A cached network whose id returns no rows is dropped. Because the query inner-joins
            // SCHEDULES, this includes a network that still exists but has no schedule rows.
            var ids_for_delete = cache
                .Keys
                .Where(id => !db_stamp_state.ContainsKey(id))
                .ToList();

            return (ids_for_update, ids_for_delete);
        }

        protected override async Task<List<NetworkDto>> ReadDbItemsAsync(
            IEnumerable<int> ids,
            SqlConnection connection,
            System.Data.Common.DbTransaction transaction)
        {
            // The inner join on SCHEDULES leaves out networks without schedules. The left join on
            // GRIDS keeps networks without grids, with an empty grid part for them.
            const string query =
                "SELECT * FROM NETWORKS as n " +
                "JOIN SCHEDULES as s ON s.network_id = n.id " +
                "LEFT JOIN GRIDS as g ON g.network_id = n.id " +
                "WHERE n.id IN @ids";

            var result = await ReadFromDbAsync(query, ids, connection, transaction);

            // Interlocked keeps the count correct when reads run concurrently.
            System.Threading.Interlocked.Increment(ref TestReadDbItemsCount);
            return result.ToList();
        }

        protected override async Task<List<NetworkDto>> ReadDbStampOnlyItemsAsync(
            IEnumerable<int> ids,
            SqlConnection connection,
            System.Data.Common.DbTransaction transaction)
        {
            // Only the id and stamp of each table are selected. Dapper's default split on id
            // columns cuts each row into its three parts.
            const string query =
                "SELECT n.id, n.stamp, s.id, s.stamp, g.id, g.stamp FROM NETWORKS as n " +
                "JOIN SCHEDULES as s ON s.network_id = n.id " +
                "LEFT JOIN GRIDS as g ON g.network_id = n.id " +
                "WHERE n.id IN @ids";

            var result = await ReadFromDbAsync(query, ids, connection, transaction);

            System.Threading.Interlocked.Increment(ref TestReadDbStampCount);
            return result.ToList();
        }

        private async Task<IEnumerable<NetworkDto>> ReadFromDbAsync(
            string query,
            IEnumerable<int> ids,
            SqlConnection connection,
            System.Data.Common.DbTransaction transaction)
        {
            // Each row yields a new NETWORKS object holding one schedule and one grid, which is
            // null when the left join found none. Buffered is true, so all rows are read before
            // grouping.
            var data = await connection.QueryAsync<NETWORKS, SCHEDULES, GRIDS, NETWORKS>(
                query,
                (n, s, g) =>
                {
                    n.SCHEDULES.Add(s);
                    n.GRIDS.Add(g);
                    return n;
                },
                new {ids},
                transaction,
                true);

            // Rows form the product of a network's schedules and grids. Network 5 with schedules
            // 10 and 11 and grids 20 and 21 gives four rows, which fold into one network with
            // schedules [10, 11] and grids [20, 21]. Ordering by id lets lists from both queries
            // be compared position by position.
            var networks = data
                .GroupBy(n => n.id)
                .Select(n_grouping =>
                {
                    var first_n_item = n_grouping.First();
                    // Null grids from networks without grids are filtered out, leaving an empty
                    // list.
                    first_n_item.GRIDS = n_grouping.Select(x => x.GRIDS?.SingleOrDefault())
                        .Where(x => x != null)
                        .GroupBy(x => x.id).Select(x => x.First())
                        .OrderBy(x => x.id)
                        .ToList();
                    first_n_item.SCHEDULES = n_grouping.Select(x => x.SCHEDULES.Single())
                        .GroupBy(x => x.id).Select(x => x.First())
                        .OrderBy(x => x.id)
                        .ToList();
                    return first_n_item;
                })
                .OrderBy(x => x.id);

            // AutoMapper turns the grouped table rows into DTOs.
            return Mapper.Map<IEnumerable<NetworkDto>>(networks);
        }
    }
}
