using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Models;
using MediaIntegration.Application.Configs;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace MediaIntegration.Tests
{
    public class InfrastructureRulesTests
    {
        private class Item : BaseTrackableDtoModel
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// A cache over an in-memory table instead of the database.
        /// </summary>
        private class TableCache : BaseTrackableCache<Item>
        {
            public Dictionary<int, (ulong stamp, string name)> Table { get; } = new Dictionary<int, (ulong stamp, string name)>();

            public override string CacheName => nameof(TableCache);

            public TableCache(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker)
                : base(config, null, table_change_checker, new[] { PelrodexTable.None })
            {
            }

            public bool IsCached(int id) => TryGetLocal(id, out _);

            protected override Task<List<Item>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction) =>
                Task.FromResult(ids.Where(Table.ContainsKey).Select(id => new Item { Id = id, Stamp = ToStamp(Table[id].stamp), Name = Table[id].name }).ToList());

            protected override Task<List<Item>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction) =>
                Task.FromResult(ids.Where(Table.ContainsKey).Select(id => new Item { Id = id, Stamp = ToStamp(Table[id].stamp) }).ToList());

            private static byte[] ToStamp(ulong value) => BitConverter.GetBytes(value).Reverse().ToArray();
        }

        [Fact]
        public async Task BaseTrackableCache_reloads_moved_stamps_drops_deleted_rows_and_keeps_unchanged_items()
        {
            var config = new ApiServiceConfig(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["CacheUpdateOptions:DefaultUpdateIntervalMagnifier"] = "1" })
                .Build());
            var change_checker = new FakeDbTableRowChangeChecker();
            var cache = new TableCache(config, change_checker);
            cache.Table[1] = (10, "one");
            cache.Table[2] = (11, "two");
            cache.Table[3] = (12, "three");

            var loaded = await cache.GetAsync(new[] { 1, 2, 3 }, null, null);
            await cache.UpdateCacheAsync(null);
            Assert.Equal(new[] { 1, 2, 3 }, loaded.Select(x => x.Id));

            cache.Table[1] = (20, "one changed");
            cache.Table.Remove(2);
            // The table change checker reports that a dependent table moved.
            change_checker.GetTableLastChangedValue(PelrodexTable.None);
            await cache.UpdateCacheAsync(null);

            Assert.Equal("one changed", (await cache.GetAsync(1)).Name);
            Assert.False(cache.IsCached(2));
            Assert.Same(loaded[2], await cache.GetAsync(3));
        }
    }
}
