/*
 * A played item that implements IMpPosition, so the cost helper prices it like a plan position.
 * PlannedDuration and UsePlannedDuration choose whether its planned length or its PlaySize, read
 * as seconds, is used.
 */
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.D2Models.Enums;
using CommonUtils.Extensions;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class TelemetryPlayHistoryItemDto : BasePlayHistoryDto, IMpPosition
    {
        public System.DateTime Date { get; set; }
        
        public bool IsBonus { get; set; }
        
        public string? DiscountsEnum { get; set; }
        
        public PlacementMethod PlacementMethod { get; set; }
        
        public int Type { get; set; }
        
        public int Position { get; set; }

        /// <summary>
        /// Built again on every read from Date, Type and Position, like MpPositionDto.BlockId.
        /// </summary>
        public string BlockId => BlockInfoHelper.ConstructBlockId(Date, Type.ToEnum<BlockMediaType>(), Position);
        
        public int PlayHistoryId { get; set; }

        /// <summary>
        /// Not nullable here, unlike MpPhonogramDto.UsePlannedDuration.
        /// </summary>
        public bool UsePlannedDuration { get; set; }
        
        /// <summary>
        /// In milliseconds, rounded to whole seconds before pricing.
        /// </summary>
        public int PlannedDuration { get; set; }
        
        public decimal Cost { get; set; }
        
        public int ApiUserId { get; set; }
        
        public int MpPositionId { get; set; }
        
        public int MediaPlanId { get; set; }
        
        public int TariffScaleId { get; set; }
    }
}
