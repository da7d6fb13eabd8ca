/*
 * Links one player to one media plan by their ids, with references to both objects.
 */
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerToMediaPlanDto : BaseTrackableDtoModel
    {
        public int PlayerId { get; set; }

        public int MediaPlanId { get; set; }

        public MediaPlanDto MediaPlan { get; set; }

        public PlayerDto Player { get; set; }
    }
}
