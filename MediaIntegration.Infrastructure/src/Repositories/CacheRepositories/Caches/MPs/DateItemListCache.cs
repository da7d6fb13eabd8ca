/*
 * Keeps lists of items per DateTime key for one id, with aging driven by outside calls to
 * CleanCache. Set replaces any entry for a date with a fresh one whose age is zero; GetOrDefault
 * never changes an entry's age.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public class DateItemListCache<T>
    {
        public int Id { get; }
        private readonly ConcurrentDictionary<DateTime, DayCacheItem> _cache = new ConcurrentDictionary<DateTime, DayCacheItem>();

        public DateItemListCache(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Returns null, not an empty list, for an absent date, so callers can tell an unloaded day
        /// from a loaded empty one.
        /// </summary>
        public List<T> GetOrDefault(DateTime date)
        {
            if (!_cache.TryGetValue(date, out var item))
                return null;

            return item.Items;
        }

        public void Set(DateTime date, IEnumerable<T> items)
        {
            var cache_item = new DayCacheItem(items.ToList());

            _cache.AddOrUpdate(date, i => cache_item, (i, old) => cache_item);
        }

        public void CleanCache(int life_time_limit)
        {
            foreach (var kvp in _cache)
            {
                // The age is compared before it is incremented: with a limit of 2 an entry
                // survives three passes (ages 0, 1, 2) and is removed on the fourth.
                if (kvp.Value.LifeTime++ > life_time_limit)
                    _cache.Remove(kvp.Key, out _);
            }
        }

        private class DayCacheItem
        {
            public int LifeTime { get; set; }
            public List<T> Items { get; }

            public DayCacheItem(List<T> items)
            {
                Items = items;
            }
        }
    }
}
