/*
 * Links one media plan id to the ids of the player profiles and players it is assigned to.
 */
using System.Collections.Generic;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class MediaPlanToPlayerAndProfilesDto
    {
        public int MediaPlanId { get; set; }
        public List<int> PlayerProfileIds { get; set; }
        public List<int> PlayerIds { get; set; }
    }
}
