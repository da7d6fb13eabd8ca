/*
 * Bundles a media plan and its player and profile assignments, with the spots held as a
 * GroupUpdateResult<Spot> rather than a plain list.
 */
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerMediaPlanFullResultDto
    {
        public MediaPlanDto MediaPlan { get; set; }

        public GroupUpdateResult<Spot> Spots { get; set; }

        public MediaPlanToPlayerAndProfilesDto MediaPlanToPlayerAndProfiles { get; set; }
    }
}
