/*
 * Keeps DTOs by id in two layers: an applied state held by _cache and a concurrent temporary cache
 * that database reads and AddToTempCache fill. Lookups check the temporary layer first and reset
 * the item's life-time counter on each hit. Each UpdateCacheAsync call merges the temporary items
 * into a copy of the state and ages every item. When the dependent tables' change value has moved,
 * it also uses the subclass's stamp-only read to reload or drop ids, then applies the copy as a
 * whole. Subclasses supply the full and stamp-only reads and may replace the stamp comparison.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using CommonUtils.Helpers.Collections;
using CommonUtils.Models;
using CommonUtils.Models.Helpers;
using DataUtils.Common.Sql;
using MediaIntegration.Application.Configs;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches
{
    /// <summary>
    /// Cache of DTOs by id. Items read or written between updates wait in a temporary cache; each
    /// update merges them, drops items nobody asked for during MODEL_LIFE_TIME updates and, when
    /// a dependent table changed, reloads the items whose stamps moved and drops the deleted ones.
    /// </summary>
    public abstract class BaseTrackableCache<TDtoModel> : ITrackableCache
        where TDtoModel : BaseTrackableDtoModel
    {
        /// <summary>
        /// An item is dropped on the first update after its counter passes this. For example, an
        /// item read once and then left alone reaches 100 after 100 updates and is kept, then
        /// reaches 101 on the next update and is removed.
        /// </summary>
        private const int MODEL_LIFE_TIME = 100;

        /// <summary>
        /// These are static fields of a generic class, so each closed cache type, such as the
        /// GridDto one, has its own counters.
        /// </summary>
        public static int TestReadDbItemsCount;
        public static int TestReadDbStampCount;

        private readonly UniqueReadOnlyCache<TDtoModel> _cache = new UniqueReadOnlyCache<TDtoModel>();
        private readonly ConcurrentDictionary<int, CacheItem<TDtoModel>> _tempCache = new ConcurrentDictionary<int, CacheItem<TDtoModel>>();
        private readonly IDbTableRowChangeChecker _tableChangeChecker;
        private readonly PelrodexTable[] _dependentTables;
        /// <summary>
        /// Starts at 0, so the first update with a nonzero change value runs the database check.
        /// </summary>
        private uint _lastTablesMaxChanged;

        protected ApiServiceConfig Config { get; }
        protected IMapper Mapper { get; }

        public abstract string CacheName { get; }
        public int UpdateIntervalMagnifier { get; protected set; }
        public bool ForceUpdateCache { get; set; }

        /// <summary>
        /// The database check runs even while the cache is empty (for caches whose stamp read
        /// finds new items by itself).
        /// </summary>
        protected bool IgnoreZeroCountCheck { get; set; }

        /// <summary>
        /// Items stay until they leave the database, however long nobody asks for them.
        /// </summary>
        protected bool IgnoreModelLifeTime { get; set; }

        protected BaseTrackableCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker, PelrodexTable[] dependent_tables)
        {
            Config = config;
            Mapper = mapper;
            _tableChangeChecker = table_change_checker;
            _dependentTables = dependent_tables;
            // The checker is told which tables this cache follows before any update asks it for
            // their max change value.
            _tableChangeChecker.RegisterDependentTables(dependent_tables);
            UpdateIntervalMagnifier = config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier;
        }

        protected abstract Task<List<TDtoModel>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction);

        protected abstract Task<List<TDtoModel>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction);

        /// <summary>
        /// Compares the cached stamps with the database: ids whose stamp differs go to reload,
        /// cached ids missing from the database go to delete.
        /// </summary>
        protected virtual Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(IReadOnlyDictionary<int, CacheItem<TDtoModel>> cache, SqlConnection connection, DbTransaction transaction)
        {
            return CheckDbStateAsync(cache, connection, transaction, (a, b) => a.DtoIsEqualTo(b));
        }

        /// <summary>
        /// The same check with the caller's comparison of a cached item and its stamp-only read.
        /// </summary>
        protected async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(IReadOnlyDictionary<int, CacheItem<TDtoModel>> cache, SqlConnection connection, DbTransaction transaction, Func<TDtoModel, TDtoModel, bool> stamps_are_equal)
        {
            var db_items = (await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction))
                .OrderBy(x => x.Id)
                .ToList();
            var cached_items = cache.Values
                .Select(x => x.Model)
                .OrderBy(x => x.Id)
                .ToList();

            var ids_to_refresh = new List<int>();
            var ids_to_delete = new List<int>();
            // Changed pairs and items found only in the database go to refresh. Items found only
            // in the cache go to delete.
            ModelListComparer.Compare(cached_items, db_items,
                stamps_are_equal,
                (old_item, new_item) => ids_to_refresh.Add(new_item.Id),
                new_item => ids_to_refresh.Add(new_item.Id),
                old_item => ids_to_delete.Add(old_item.Id));

            return (ids_to_refresh, ids_to_delete);
        }

        public async Task UpdateCacheAsync(SqlConnection connection, DbTransaction transaction = null)
        {
            // This is read before anything else and stored only after the check succeeds. A change
            // that lands while the update runs therefore shows up as a different value next time,
            // and is not lost.
            var tables_max_changed = _tableChangeChecker.GetDependentTablesMaxChanged(_dependentTables);
            var new_state = new Dictionary<int, CacheItem<TDtoModel>>(_cache.GetState());

            // A temporary item replaces the applied one for the same id. An item added after the
            // loop has passed stays in the temporary cache for the next update.
            foreach (var (id, temp_item) in _tempCache)
            {
                new_state[id] = temp_item;
                // Only this very item leaves the temporary cache; a newer one added meanwhile stays.
                _tempCache.TryRemove(new KeyValuePair<int, CacheItem<TDtoModel>>(id, temp_item));
            }

            if (!IgnoreModelLifeTime)
            {
                foreach (var (id, item) in new_state.ToList())
                {
                    // TryGetLocal and FindFirstOrDefault set the counter back to 0, so only items
                    // nobody asked for during the whole span are removed.
                    if (Interlocked.Increment(ref item.LifeTimeCounter) > MODEL_LIFE_TIME)
                    {
                        new_state.Remove(id);
                    }
                }
            }

            // When the check is skipped because the state is empty, _lastTablesMaxChanged keeps
            // its old value. The next update that has items still sees the change and runs the
            // check.
            if (tables_max_changed != _lastTablesMaxChanged && (new_state.Count > 0 || IgnoreZeroCountCheck))
            {
                var (ids_to_refresh, ids_to_delete) = await CheckDbStateAsync(new_state, connection, transaction);

                foreach (var id in ids_to_delete)
                {
                    new_state.Remove(id);
                }

                if (ids_to_refresh.Any())
                {
                    var refresh_ids = ids_to_refresh.Distinct().ToList();
                    var db_items = await ReadDbItemsAsync(refresh_ids, connection, transaction);
                    // An id that the reload does not return has left the database meanwhile.
                    foreach (var id in refresh_ids)
                    {
                        new_state.Remove(id);
                    }
                    foreach (var db_item in db_items)
                    {
                        new_state[db_item.Id] = new CacheItem<TDtoModel>(db_item);
                    }
                }

                // This is stored only after the deletes and reloads above, so an exception thrown
                // by a read leaves the change pending for the next update.
                _lastTablesMaxChanged = tables_max_changed;
            }

            // The state is applied even when the database check did not run, so merged and expired
            // items take effect on every call.
            _cache.ApplyState(new_state);
        }

        public async Task<TDtoModel> GetAsync(int id, SqlConnection connection = null, DbTransaction transaction = null)
        {
            // This fast path skips the list overload and its connection proxy when the id is
            // already held.
            if (TryGetLocal(id, out var model))
                return model;

            return (await GetAsync(new[] { id }, connection, transaction)).FirstOrDefault();
        }

        /// <summary>
        /// Returns the found items in the order of the ids; ids missing from the cache are read
        /// from the database and wait in the temporary cache for the next update.
        /// </summary>
        public async Task<List<TDtoModel>> GetAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Duplicates collapse, and the result keeps each id's first position. For example, ids
            // 5, 3, 5, 9 where 3 is cached, 5 comes from the database and 9 exists nowhere return
            // the items for 5 and 3 in that order.
            var id_list = ids.Distinct().ToList();
            var found = new Dictionary<int, TDtoModel>();
            foreach (var id in id_list)
            {
                if (TryGetLocal(id, out var model))
                    found[id] = model;
            }

            var missing_ids = id_list.Where(id => !found.ContainsKey(id)).ToList();
            if (missing_ids.Any())
            {
                using var connection_proxy = new SqlConnectionProxy(Config.PelrodexConnectionString, connection, transaction);
                // Items read here go into the temporary cache, not the applied state, and are
                // merged by the next UpdateCacheAsync.
                foreach (var db_item in await ReadDbItemsAsync(missing_ids, connection_proxy.Instance, connection_proxy.Transaction))
                {
                    AddToTempCache(db_item);
                    found[db_item.Id] = db_item;
                }
            }

            // Ids found neither locally nor in the database are simply left out, so the list can
            // be shorter than the input.
            return id_list.Where(found.ContainsKey).Select(id => found[id]).ToList();
        }

        public void RemoveFromCache(int id)
        {
            _tempCache.TryRemove(id, out _);
            // The applied state is copied and replaced only when it holds the id, so a miss does
            // not cause a needless ApplyState.
            var state = _cache.GetState();
            if (!state.ContainsKey(id))
                return;
            var new_state = new Dictionary<int, CacheItem<TDtoModel>>(state);
            new_state.Remove(id);
            _cache.ApplyState(new_state);
        }

        protected void AddToTempCache(TDtoModel model)
        {
            // This overwrites any temporary entry for the same id, so the latest write wins until
            // the next merge.
            _tempCache[model.Id] = new CacheItem<TDtoModel>(model);
        }

        protected bool TryGetLocal(int id, out TDtoModel model)
        {
            // The temporary cache is checked first, so an item read or written since the last
            // update takes precedence over the applied copy.
            if (_tempCache.TryGetValue(id, out var item) || _cache.GetState().TryGetValue(id, out item))
            {
                Interlocked.Exchange(ref item.LifeTimeCounter, 0);
                model = item.Model;
                return true;
            }

            model = null;
            return false;
        }

        protected TDtoModel FindFirstOrDefault(Func<TDtoModel, bool> predicate)
        {
            var item = GetAllItems().FirstOrDefault(x => predicate(x.Model));
            if (item == null)
                return null;

            Interlocked.Exchange(ref item.LifeTimeCounter, 0);
            return item.Model;
        }

        /// <summary>
        /// Unlike TryGetLocal and FindFirstOrDefault, this does not reset life-time counters, so
        /// items seen only through it can still expire.
        /// </summary>
        protected IEnumerable<TDtoModel> GetAllLocals()
        {
            return GetAllItems().Select(x => x.Model);
        }

        private IEnumerable<CacheItem<TDtoModel>> GetAllItems()
        {
            // The temporary cache is copied to an array once. Applied items whose id also sits in
            // that copy are skipped, so each id appears once, with the temporary version.
            var temp_items = _tempCache.ToArray();
            var temp_ids = temp_items.Select(x => x.Key).ToHashSet();
            return temp_items.Select(x => x.Value)
                .Concat(_cache.GetState().Where(x => !temp_ids.Contains(x.Key)).Select(x => x.Value));
        }
    }
}
