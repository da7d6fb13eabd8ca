using System.Collections.Generic;
using System.Linq;
using MediaIntegration.Domain.ApiModels;

namespace MediaIntegration.Infrastructure.Helpers
{
    public static class SpotHelper
    {
        /// <summary>
        /// Spots with no saved spot of the same media plan, block and media item.
        /// </summary>
        public static IEnumerable<Spot> FindRejectedSpots(IEnumerable<Spot> spots, IEnumerable<Spot> saved_spots)
        {
            var saved = saved_spots.ToHashSet(Spot.MediaPlanIdBlockIdMediaItemIdComparer);
            return spots.Where(x => !saved.Contains(x)).ToList();
        }
    }
}
