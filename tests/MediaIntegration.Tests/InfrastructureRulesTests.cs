/*
 * Checks rules of infrastructure base classes through small in-memory subclasses. TableCache
 * overrides the two read methods of BaseTrackableCache<Item> to answer from a dictionary.
 * TableTracker overrides the row read and the compare step of BaseDbRowChangeTracker<Item>,
 * answering from a list and recording the sizes it is handed. Both get an ApiServiceConfig built
 * from one in-memory setting and a FakeDbTableRowChangeChecker. A last test checks the AutoMapper
 * profiles of the Infrastructure assembly for the IgnoreByMediaPlaner flag.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using CommonUtils.Models;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.MapProfiles;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.Services.Notifiers;
using MediatR;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace MediaIntegration.Tests
{
    public class InfrastructureRulesTests
    {
        /// <summary>
        /// Name lets a test tell a reloaded item from one kept unchanged.
        /// </summary>
        private class Item : BaseTrackableDtoModel
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// A cache over an in-memory table instead of the database.
        /// </summary>
        private class TableCache : BaseTrackableCache<Item>
        {
            /// <summary>
            /// Keyed by id; giving an id a new stamp is how the tests make a row change.
            /// </summary>
            public Dictionary<int, (ulong stamp, string name)> Table { get; } = new Dictionary<int, (ulong stamp, string name)>();

            public override string CacheName => nameof(TableCache);

            /// <summary>
            /// Passes null as the second base argument and PelrodexTable.None as the only table,
            /// the same value the tests hand to the change checker.
            /// </summary>
            public TableCache(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker)
                : base(config, null, table_change_checker, new[] { PelrodexTable.None })
            {
            }

            /// <summary>
            /// TryGetLocal answers from what the cache holds without reading Table.
            /// </summary>
            public bool IsCached(int id) => TryGetLocal(id, out _);

            /// <summary>
            /// Ids absent from Table are left out of the result, which is how a deleted row shows
            /// to the cache.
            /// </summary>
            protected override Task<List<Item>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction) =>
                Task.FromResult(ids.Where(Table.ContainsKey).Select(id => new Item { Id = id, Stamp = ToStamp(Table[id].stamp), Name = Table[id].name }).ToList());

            /// <summary>
            /// The stamp-only read fills Id and Stamp and leaves Name null.
            /// </summary>
            protected override Task<List<Item>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction) =>
                Task.FromResult(ids.Where(Table.ContainsKey).Select(id => new Item { Id = id, Stamp = ToStamp(Table[id].stamp) }).ToList());

            /// <summary>
            /// On a little-endian machine the reversal gives big-endian bytes, as SQL Server
            /// rowversion values are laid out. For example, 10 becomes seven zero bytes followed by
            /// 0x0A.
            /// </summary>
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

            // GetAsync loads rows 1 to 3. The update that follows runs with nothing changed, so
            // the items held are the loaded objects.
            var loaded = await cache.GetAsync(new[] { 1, 2, 3 }, null, null);
            await cache.UpdateCacheAsync(null);
            Assert.Equal(new[] { 1, 2, 3 }, loaded.Select(x => x.Id));

            // Row 1 gets a newer stamp and a new name, row 2 is deleted, and row 3 stays as it
            // was.
            cache.Table[1] = (20, "one changed");
            cache.Table.Remove(2);
            // The table change checker reports that a dependent table moved.
            change_checker.GetTableLastChangedValue(PelrodexTable.None);
            await cache.UpdateCacheAsync(null);

            // Expected: 1 is reloaded with its new name, 2 is no longer held, and 3 is the very
            // object loaded first (loaded[2]). Assert.Same checks identity, so a re-read of 3
            // would fail it.
            Assert.Equal("one changed", (await cache.GetAsync(1)).Name);
            Assert.False(cache.IsCached(2));
            Assert.Same(loaded[2], await cache.GetAsync(3));
        }

        /// <summary>
        /// A tracker over an in-memory table whose next read can be made to fail.
        /// </summary>
        private class TableTracker : BaseDbRowChangeTracker<Item>
        {
            /// <summary>
            /// Table is the rows a read returns; FailNextRead arms a single failing read.
            /// </summary>
            public List<Item> Table { get; } = new List<Item>();
            public bool FailNextRead { get; set; }
            public List<(int old_count, int new_count)> Compared { get; } = new List<(int old_count, int new_count)>();

            public override string DbCheckerName => nameof(TableTracker);

            public TableTracker(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker)
                : base(config, table_change_checker, null, PelrodexTable.None)
            {
            }

            protected override Task<IEnumerable<Item>> ReadAllDbRowsAsync(SqlConnection connection)
            {
                if (FailNextRead)
                {
                    // The flag clears before the throw, so only the next read fails and the one
                    // after succeeds.
                    FailNextRead = false;
                    throw new InvalidOperationException("the read failed");
                }
                return Task.FromResult<IEnumerable<Item>>(Table.ToList());
            }

            protected override Task<List<INotification>> FindChangedAndGenerateNotifications(SqlConnection connection,
                IReadOnlyList<Item> old_db_state, IReadOnlyList<Item> new_db_state)
            {
                // Only the two state sizes are recorded, and no notifications are returned.
                Compared.Add((old_db_state.Count, new_db_state.Count));
                return Task.FromResult(new List<INotification>());
            }
        }

        [Fact]
        public async Task A_row_change_tracker_reads_again_after_a_failed_read_with_no_newer_stamp()
        {
            var config = new ApiServiceConfig(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["CacheUpdateOptions:DefaultUpdateIntervalMagnifier"] = "1" })
                .Build());
            var change_checker = new FakeDbTableRowChangeChecker();
            var tracker = new TableTracker(config, change_checker);
            // InitAsync reads the empty Table, so the starting state holds zero rows.
            await tracker.InitAsync(null);

            tracker.Table.Add(new Item { Id = 1 });
            change_checker.GetTableLastChangedValue(PelrodexTable.None);
            tracker.FailNextRead = true;
            await Assert.ThrowsAsync<InvalidOperationException>(() => tracker.UpdateAsync(null));

            // The retry runs without another GetTableLastChangedValue call. Compared must then
            // hold just (0, 1): the failed read compared nothing, and the retry compared the empty
            // start with the one-row table.
            await tracker.UpdateAsync(null);
            Assert.Equal(new[] { (0, 1) }, tracker.Compared);
        }

        [Fact]
        public void Player_plan_maps_force_IgnoreByMediaPlaner_both_ways()
        {
            // AddMaps loads every profile in the assembly of RpDomainProfile.
            var mapper = new MapperConfiguration(cfg => cfg.AddMaps(typeof(RpDomainProfile).Assembly)).CreateMapper();
            // The source sets IgnoreByMediaPlaner to false, and the reverse sources leave it
            // unset, yet all four mappings must yield true.
            var dto = new MediaPlanDto { Id = 3, Name = "plan", IgnoreByMediaPlaner = false };

            Assert.True(mapper.Map<PlayerMediaPlanInfo>(dto).IgnoreByMediaPlaner);
            Assert.True(mapper.Map<PlayerMediaPlan>(dto).IgnoreByMediaPlaner);
            Assert.True(mapper.Map<MediaPlanDto>(new PlayerMediaPlanInfo { Id = 3, Name = "plan" }).IgnoreByMediaPlaner);
            Assert.True(mapper.Map<MediaPlanDto>(new PlayerMediaPlan { Id = 3, Name = "plan" }).IgnoreByMediaPlaner);
        }
    }
}
