/*
 * Extends a play history record with the media plan id and with the type and name of the block
 * that played.
 */
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerPlayHistoryItemDto : BasePlayHistoryDto
    {
        public int MediaPlanId { get; set; }
        public BlockMediaType BlockType { get; set; }
        public string BlockName { get; set; }
    }
}
