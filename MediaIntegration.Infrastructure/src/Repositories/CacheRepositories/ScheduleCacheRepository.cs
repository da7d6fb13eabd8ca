/*
 * Serves network schedules from the expanded network cache, passing no connection or transaction.
 * Each schedule it returns has LastChanged set to the latest LastChanged among the network's
 * grids, or null when the network has no grids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class ScheduleCacheRepository : IScheduleRepository
    {
        private readonly NetworkExpandedCache _networkExpandedCache;

        public ScheduleCacheRepository(NetworkExpandedCache network_expanded_cache)
        {
            _networkExpandedCache = network_expanded_cache;
        }

        public async Task<ScheduleDto> GetScheduleAsync(int network_id, int schedule_id)
        {
            var networkDto = await _networkExpandedCache.GetAsync(network_id, null, null);
            // A missing network, a null schedule list or an unknown schedule id all give null.
            var scheduleDto = networkDto?.Schedules?.FirstOrDefault(x => x.Id == schedule_id);

            if (scheduleDto == null) return null;

            // Example: grids changed at 10:00 and 12:00 give 12:00. The value is written onto the
            // object taken from the network's Schedules.
            scheduleDto.LastChanged = networkDto.Grids.Any()
                ? (System.DateTime?)networkDto.Grids.Max(x => x.LastChanged)
                : null;
            return scheduleDto;
        }

        public async Task<IEnumerable<ScheduleDto>> GetSchedulesAsync(int network_id)
        {
            var networkDto = await _networkExpandedCache.GetAsync(network_id, null, null);
            // ToList is needed for ForEach; the list holds the same schedule objects, so the stamp
            // is applied to them.
            var schedulesDtos = networkDto?.Schedules?.ToList();

            if (schedulesDtos == null) return null;

            // Computed once and shared by every schedule in the network.
            var last_changed = networkDto.Grids.Any() 
                ? (System.DateTime?)networkDto.Grids.Max(x => x.LastChanged) 
                : null;

            schedulesDtos.ForEach(x => x.LastChanged = last_changed);
            return schedulesDtos;
        }
    }
}
