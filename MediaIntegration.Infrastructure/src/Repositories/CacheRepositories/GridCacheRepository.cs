/*
 * Serves grid lookups from three caches, each keyed by one id and holding an entity with its
 * children already loaded: a network gives its grids, a grid gives its grid days, and a grid day
 * gives its clock positions. Callers walk down the levels by taking ids from one result to query
 * the next, and the repository keeps no state beyond the injected caches.
 */
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class GridCacheRepository : IGridRepository
    {
        private readonly NetworkExpandedCache _networkExpandedCache;
        private readonly GridIncludeGridDayCache _gridExpandedCache;
        private readonly GridDayIncludePlayBlockCache _gridDayExpandedCache;
        public GridCacheRepository(
            NetworkExpandedCache network_expanded_cache,
            GridIncludeGridDayCache grid_expanded_cache,
            GridDayIncludePlayBlockCache grid_day_expanded_cache)
        {
            _networkExpandedCache = network_expanded_cache;
            _gridExpandedCache = grid_expanded_cache;
            _gridDayExpandedCache = grid_day_expanded_cache;
        }

        /// <summary>
        /// When the cache yields no network for the id, the null-conditional makes the result null
        /// rather than an empty sequence, so callers must check for null.
        /// </summary>
        public async Task<IEnumerable<GridDto>> GetGridsAsync(int network_id)
        {
            var network = await _networkExpandedCache.GetAsync(
                network_id
               );
            var grids = network?.Grids;
            return grids;
        }

        public async Task<IEnumerable<GridDayDto>> GetGridDaysAsync(int grid_id)
        {
            var grid = await _gridExpandedCache.GetAsync(grid_id);
            var grid_days = grid?.GridDays;
            return grid_days;
        }

        public async Task<IEnumerable<GridClockPosDto>> GetDayClocksWithBlocksAsync(int grid_day_id)
        {
            var grid_day = await _gridDayExpandedCache.GetAsync(grid_day_id);
            var grid_clocks = grid_day?.GridClockPos;
            return grid_clocks;
        }
    }
}
