/*
 * Bundles a media plan with its spots, a status, and the players and profiles it is assigned to;
 * this Status is held apart from MediaPlan.Status.
 */
using System.Collections.Generic;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerMediaPlanFullDto
    {
        public MediaPlanDto MediaPlan { get; set; }

        public List<Spot> Spots { get; set; }

        public MediaPlanStatus Status { get; set; }

        public MediaPlanToPlayerAndProfilesDto MediaPlanToPlayerAndProfiles { get; set; }
    }
}
