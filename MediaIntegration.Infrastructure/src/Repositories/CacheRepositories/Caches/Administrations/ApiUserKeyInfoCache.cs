/*
 * Caches API user records that are looked up by API key, on top of BaseTrackableCache, which is
 * given ApiUsers as its only watched table. GetAsync searches the cached items first, then falls
 * back to a query by key on its own connection and adds a found user to the temp cache. The two
 * overrides let the base class reread full rows or only id, stamp and deleted for given ids; both
 * drop deleted rows and sort by id.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using DataUtils.Common.DataModels;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations
{
    public class ApiUserKeyInfoCache : BaseTrackableCache<ApiUserKeyInfoDto>
    {
        public override string CacheName { get; } = nameof(ApiUserKeyInfoCache);

        public ApiUserKeyInfoCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker)
            : base(config, mapper, table_change_checker, DependentTables)
        {
        }

        public async Task<ApiUserKeyInfoDto> GetAsync(string api_key)
        {
            // The key match is an exact, case-sensitive string comparison.
            ApiUserKeyInfoDto old_dto = FindFirstOrDefault(x => x.ApiKey == api_key);
            if (old_dto != null)
                return old_dto;

            var dto = await ReadDbByApiKey(api_key);
            // Unknown or deleted keys are not cached, so each lookup of such a key queries the
            // database again.
            if (dto == null)
                return null;

            AddToTempCache(dto);
            return dto;
        }

        private async Task<ApiUserKeyInfoDto> ReadDbByApiKey(string api_key)
        {
            // GetAsync has no caller connection, so it opens its own and disposes it in finally,
            // even when the query throws.
            var connection = new SqlConnection(Config.PelrodexConnectionString);

            try
            {
                var get_by_key_query = "SELECT id, name, type, apiKey, stamp, deleted FROM ApiUsers WHERE apiKey = @api_key";
                // If several rows share the key, the first one that is not deleted wins.
                var api_user = (await connection.QueryAsync<ApiUsers>(get_by_key_query, new { api_key })).FirstOrDefault(x => x.deleted == 0);

                Interlocked.Increment(ref TestReadDbItemsCount);

                return api_user == null ? null : Mapper.Map<ApiUserKeyInfoDto>(api_user);
            }
            finally
            {
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        protected override async Task<List<ApiUserKeyInfoDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            var sql = "SELECT id, name, type, apiKey, stamp, deleted FROM ApiUsers WHERE id IN @ids";
            var rows = await ReadFromDbAsync(sql, ids, connection, transaction);
            Interlocked.Increment(ref TestReadDbItemsCount);
            return rows.ToList();
        }

        protected override async Task<List<ApiUserKeyInfoDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Reads only the columns the base class needs to compare stamps, leaving the other
            // columns unread.
            var sql = "SELECT id, stamp, deleted FROM ApiUsers WHERE id IN @ids";
            var rows = await ReadFromDbAsync(sql, ids, connection, transaction);
            Interlocked.Increment(ref TestReadDbStampCount);
            return rows.ToList();
        }

        private async Task<IEnumerable<ApiUserKeyInfoDto>> ReadFromDbAsync(string query, IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Dapper expands IN @ids into one parameter per id; deleted rows are filtered here
            // rather than in SQL.
            var result = (await connection.QueryAsync<ApiUsers>(query, new { ids }, transaction))
                .Where(x => x.deleted == 0)
                .OrderBy(x => x.id);
            return Mapper.Map<IEnumerable<ApiUserKeyInfoDto>>(result);
        }

        /// <summary>
        /// Tables whose row changes make the base class recheck this cache.
        /// </summary>
        static readonly PelrodexTable[] DependentTables = {
            PelrodexTable.ApiUsers,
        };

    }
}
