/*
 * Loads rows from the NETWORKS table by id and turns them into NetworkDto items for a trackable
 * cache. Both read methods go through ReadFromDbAsync, which runs a Dapper query, sorts the rows
 * by id and maps them to NetworkDto with AutoMapper. The stamp-only read selects just id and
 * stamp, so every other NETWORKS property keeps its default before mapping.
 */
#nullable disable
using AutoMapper;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Pure
{
    public class NetworkCache : BaseTrackableCache<NetworkDto>
    {
        /// <summary>
        /// The Networks table is the only dependency this cache passes to the base class.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables = new[] { PelrodexTable.Networks };
        public override string CacheName { get; } = nameof(NetworkCache);

        public NetworkCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker) : base(config, mapper, table_change_checker, DependentTables)
        {
        }

        protected override async Task<List<NetworkDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Dapper expands @ids into a parameter list, so ids {3, 7} becomes IN (@ids1, @ids2).
            const string query = "SELECT * FROM NETWORKS WHERE id IN @ids";

            var result = await ReadFromDbAsync(query, ids, connection, transaction);
            // Interlocked keeps concurrent calls from losing increments to the counter.
            Interlocked.Increment(ref TestReadDbItemsCount);
            return result.ToList();
        }

        protected override async Task<List<NetworkDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            const string query = "SELECT id, stamp FROM NETWORKS WHERE id IN @ids";

            var result = await ReadFromDbAsync(query, ids, connection, transaction);
            Interlocked.Increment(ref TestReadDbStampCount);
            return result.ToList();
        }

        private async Task<IEnumerable<NetworkDto>> ReadFromDbAsync(string query, IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            var result = await connection.QueryAsync<NETWORKS>(query, new { ids }, transaction);
            // Sorting by id gives callers the same order whatever order SQL Server returns the
            // rows in.
            result = result.OrderBy(x => x.id);
            return Mapper.Map<IEnumerable<NetworkDto>>(result);
        }
    }
}
