/*
 * A media-plan position: its date, block coordinates, bonus and discount data and placement. The
 * cost helper reads it through IMpPosition, and BuildMpSpots turns it into a Spot.
 */
using CommonUtils.Models;
using CommonUtils.Extensions;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class MpPositionDto : BaseTrackableDtoModel, IMpPosition
    {
        public int MediaPlanId { get; set; }
        
        public int UsersId { get; set; }
        
        public System.DateTime Date { get; set; }
        
        /// <summary>
        /// A bonus position is priced with the bonus discount and no volume discount.
        /// </summary>
        public bool IsBonus { get; set; }
        
        public string? DiscountsEnum { get; set; }
        
        public PlacementMethod PlacementMethod { get; set; }
        
        public System.Int16 BlockNumber { get; set; }
        
        /// <summary>
        /// Matched against MpPhonogramDto.PlanNumber to find this position's phonogram.
        /// </summary>
        public System.Int16 PlanNumber { get; set; }
        
        public int Version { get; set; }
        
        public int Type { get; set; }
        
        public int Position { get; set; }

        /// <summary>
        /// Built again on every read from Date, Type as BlockMediaType and Position, so it follows
        /// any change to them.
        /// </summary>
        public string BlockId => BlockInfoHelper.ConstructBlockId(Date, Type.ToEnum<BlockMediaType>(), Position);
        
        public int? GridBlockId { get; set; }
        
        public System.TimeSpan? BlockTime { get; set; }
        
        public int? ClockID { get; set; }
        
        /// <summary>
        /// Copied to Spot.SortPosition; BuildMpSpots orders positions by Date, Type and Position,
        /// not by this.
        /// </summary>
        public int SortPosition { get; set; }
        
        
        #region Navigation properties
        
        public virtual MediaPlanDto? MediaPlan { get; set; }
        #endregion
    }
}
