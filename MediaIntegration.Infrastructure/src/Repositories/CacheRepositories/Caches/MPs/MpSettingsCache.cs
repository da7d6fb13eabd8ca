/*
 * Caches mp_settings rows as MpSettingDto on top of BaseTrackableCache, which is handed MpSettings
 * as the single table to watch. GetAsync first searches the cached items by name. On a miss it
 * falls back to a one-row query by name and adds any hit to the temporary cache. The two protected
 * overrides read either full rows or only id and stamp by id for the base class, and each database
 * read bumps a counter with Interlocked.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using DataUtils.Common.Sql;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public class MpSettingsCache : BaseTrackableCache<MpSettingDto>
    {
        private static readonly PelrodexTable[] DependentTables = {
            PelrodexTable.MpSettings
        };

        public override string CacheName { get; } = nameof(MpSettingsCache);

        public MpSettingsCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker) : base(config, mapper, table_change_checker, DependentTables)
        {
            // Scales the configured default by 600, so a default of 2 yields 1200.
            UpdateIntervalMagnifier = config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier * 600;
        }

        /// <summary>
        /// A null or empty name returns null without a query. A name missing from the database also
        /// returns null and caches nothing, so repeated misses query again each time.
        /// </summary>
        public async Task<MpSettingDto> GetAsync(string name, SqlConnection connection = null, DbTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            var cached_item = FindFirstOrDefault(x => x.Name == name);

            if (cached_item != null)
                return cached_item;

            cached_item = await ReadDbByName(name, connection, transaction);

            if (cached_item == null)
                return null;

            AddToTempCache(cached_item);
            
            return cached_item;
        }

        private async Task<MpSettingDto> ReadDbByName(string name, SqlConnection ext_connection = null, DbTransaction ext_transaction = null)
        {
            using var connection_proxy = new SqlConnectionProxy(Config.PelrodexConnectionString, ext_connection, ext_transaction);

            // There is no ORDER BY, so if several rows share the name, whichever row comes back
            // first is used.
            var mp_setting = (await connection_proxy.Instance.QueryAsync<mp_settings>(@"SELECT * FROM mp_settings WHERE name = @name", new {name}, connection_proxy.Transaction)).FirstOrDefault();

            Interlocked.Increment(ref TestReadDbItemsCount);

            return mp_setting == null ? null : Mapper.Map<MpSettingDto>(mp_setting);
        }

        /// <summary>
        /// Unlike ReadDbByName, this uses the caller's connection and transaction directly, without
        /// a proxy.
        /// </summary>
        protected override async Task<List<MpSettingDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            var dtos = await ReadFromDbAsync(@"SELECT * FROM mp_settings WHERE id IN @ids", ids, connection, transaction);

            Interlocked.Increment(ref TestReadDbItemsCount);

            return dtos.ToList();
        }

        protected override async Task<List<MpSettingDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Only id and stamp are selected, so the data models carry no other column values.
            var query = @"SELECT id, stamp FROM mp_settings WHERE id IN @ids";
            var dtos = await ReadFromDbAsync(query, ids, connection, transaction);
            
            Interlocked.Increment(ref TestReadDbStampCount);

            return dtos.ToList();
        }

        private async Task<IEnumerable<MpSettingDto>> ReadFromDbAsync(string query, IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            var data_models = await connection.QueryAsync<mp_settings>(query, new {ids}, transaction);
            
            // Sorting by id before mapping returns the DTOs in ascending id order, whatever order
            // the database used.
            return Mapper.Map<IEnumerable<MpSettingDto>>(data_models.OrderBy(x => x.id));
        }
    }
}
