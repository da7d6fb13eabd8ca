/*
 * Links one player to one player profile by their ids, with references to both objects.
 */
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerToPlayerProfileDto : BaseTrackableDtoModel
    {
        public int PlayerId { get; set; }

        public int PlayerProfileId { get; set; }

        public PlayerDto Player { get; set; }

        public PlayerProfileDto PlayerProfile { get; set; }
    }
}
