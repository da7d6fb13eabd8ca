/*
 * Holds the phonogram DTOs to add and the integer ids to delete, as two lists that start empty
 * rather than null.
 */
using MediaIntegration.Application.DtoModels.Mp;
using System.Collections.Generic;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
    public class MpPhUpdateQueryConfig
    {
        public List<MpPhonogramDto> MpPhToAdd { get; set; } = new List<MpPhonogramDto>();
        public List<int> ToDelete { get; set; } = new List<int>();
    }
}
