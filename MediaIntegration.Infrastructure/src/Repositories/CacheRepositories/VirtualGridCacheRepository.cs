/*
 * Answers block queries for a schedule and date range from one of two caches, chosen by the method
 * called: GetBlocks reads the plain virtual-grid cache, and GetBlocksWithUsedTime reads the cache
 * that also carries used time. Both pass the user, schedule id and start and end dates through
 * unchanged, so any per-user filtering and any handling of the date range are left to the caches.
 */
using System.Collections.Generic;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class VirtualGridCacheRepository : IVirtualGridRepository
    {
        private readonly VirtualGridCache _virtualGridCache;
        private readonly VirtualGridWithUsedTimeCache _virtualGridWithUsedTimeCache;

        public VirtualGridCacheRepository(
            VirtualGridCache virtual_grid_cache, 
            VirtualGridWithUsedTimeCache virtual_grid_with_used_time_cache)
        {
            _virtualGridCache = virtual_grid_cache;
            _virtualGridWithUsedTimeCache = virtual_grid_with_used_time_cache;
        }

        /// <summary>
        /// Results come from the plain virtual-grid cache, without used time.
        /// </summary>
        public IEnumerable<BlockInfo> GetBlocks(
            ApiUserDto user, int schedule_id, System.DateTime start_date, System.DateTime end_date)
        {
            return _virtualGridCache.GetBlockInfo(user, schedule_id, start_date, end_date);
        }

        public IEnumerable<BlockInfo> GetBlocksWithUsedTime(
            ApiUserDto user, int schedule_id, System.DateTime start_date, System.DateTime end_date)
        {
            return _virtualGridWithUsedTimeCache.GetBlockInfo(user, schedule_id, start_date, end_date);
        }
    }
}
