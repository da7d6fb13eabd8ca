/*
 * Sorts MP position DTOs into add, update and delete lists. Each list starts empty rather than
 * null, so callers can append at once.
 */
using MediaIntegration.Application.DtoModels;
using System.Collections.Generic;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
	public class MpPosUpdateQueryConfig
	{
		public List<MpPositionDto> ToAdd { get; set; } = new List<MpPositionDto>();
		public List<MpPositionDto> ToUpdate { get; set; } = new List<MpPositionDto>();
		public List<MpPositionDto> ToDelete { get; set; } = new List<MpPositionDto>();
	}
}
