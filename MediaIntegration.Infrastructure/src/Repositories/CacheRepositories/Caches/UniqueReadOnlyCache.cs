/*
 * Holds an id-keyed snapshot of trackable models that is replaced as a whole rather than edited.
 * Readers call Get or GetCount against whichever dictionary _state currently points to. A
 * refresher reads the current map through GetState, builds a new dictionary and installs it with
 * ApplyState, and Clear installs an empty one. Each CacheItem wraps one model together with a
 * public LifeTimeCounter field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtils.Models;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches
{
    public class CacheItem<TDtoModel> where TDtoModel : BaseTrackableDtoModel
    {
        public TDtoModel Model { get; }
        public int LifeTimeCounter;

        public CacheItem(TDtoModel model)
        {
            Model = model;
        }
    }
    
    public class UniqueReadOnlyCache<TDtoModel> : IUniqueReadOnlyCache<TDtoModel> 
        where TDtoModel : BaseTrackableDtoModel
    {
        /// <summary>
        /// Marked volatile so that a dictionary installed by ApplyState or Clear is seen by other
        /// threads without a lock; readers get a consistent view only if a dictionary is not
        /// changed after it has been installed.
        /// </summary>
        private volatile IReadOnlyDictionary<int, CacheItem<TDtoModel>> _state;

        public UniqueReadOnlyCache()
        {
            _state = new Dictionary<int, CacheItem<TDtoModel>>();
        }
        
        public TDtoModel Get(int id)
        {
            // A missing id gives null instead of throwing.
            return _state.TryGetValue(id, out var value) ? value.Model : null;
        }

        public IEnumerable<TDtoModel> Get(Func<TDtoModel, bool> filter)
        {
            // The snapshot is fixed when Get is called, but the filter runs lazily, only as the
            // caller enumerates the result.
            return _state.Values.Select(x => x.Model).Where(filter);
        }

        public IReadOnlyDictionary<int, CacheItem<TDtoModel>> GetState()
        {
            return _state;
        }

        public void ApplyState(IReadOnlyDictionary<int, CacheItem<TDtoModel>> state)
        {
            _state = state;
        }

        public int GetCount()
        {
            return _state.Count;
        }

        public void Clear()
        {
            _state = new Dictionary<int, CacheItem<TDtoModel>>();
        }
    }
}
