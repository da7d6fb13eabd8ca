/*
 * Bundles a media plan with its spots and its player and profile assignments, like
 * PlayerMediaPlanFullDto but without a separate status.
 */
using System.Collections.Generic;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerMediaPlanFullInfoDto
    {
        public MediaPlanDto MediaPlan { get; set; }

        public List<Spot> Spots { get; set; }

        public MediaPlanToPlayerAndProfilesDto MediaPlanToPlayerAndProfiles { get; set; }
    }
}
