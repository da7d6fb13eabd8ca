/*
 * Groups spot models to add and to update with position DTOs to delete, each in a list that starts
 * empty rather than null, so entries can be appended at once.
 */
using MediaIntegration.Application.DtoModels.Mp;
using System.Collections.Generic;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
    public class MpPosUpdateQueryTmpConfig
    {
        public List<SpotModel> ToAdd { get; set; } = new List<SpotModel>();
        public List<SpotModel> ToUpdate { get; set; } = new List<SpotModel>();
        public List<MpPositionDto> ToDelete { get; set; } = new List<MpPositionDto>();
    }
}
