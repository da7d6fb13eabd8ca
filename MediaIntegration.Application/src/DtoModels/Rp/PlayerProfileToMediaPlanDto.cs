/*
 * Links one player profile to one media plan by their ids, with references to both objects.
 */
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerProfileToMediaPlanDto : BaseTrackableDtoModel
    {
        public int PlayerProfileId { get; set; }

        public int MediaPlanId { get; set; }

        public MediaPlanDto MediaPlan { get; set; }

        public PlayerProfileDto PlayerProfile { get; set; }
    }
}
