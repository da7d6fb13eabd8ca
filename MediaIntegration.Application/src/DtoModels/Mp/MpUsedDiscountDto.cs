/*
 * One discount as used in a media plan.
 */
using System.Text.Json.Serialization;
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class MpUsedDiscountDto : BaseDtoModel
    {
        public int MediaplanId { get; set; }
        
        public bool Enabled { get; set; }
        
        /// <summary>
        /// A percent, so 20 means 20%.
        /// </summary>
        public double Value { get; set; }
        
        /// <summary>
        /// A null base id marks a volume discount, not a spot discount.
        /// </summary>
        public BaseDiscountId? BaseId { get; set; }
        
        public DiscountApplyType ApplyType { get; set; }
        
        public DiscountApplyMethodType ApplyMethodType { get; set; }
        
        /// <summary>
        /// Addition discounts are summed in percent points before becoming a ratio; Multiplication
        /// ones then multiply that ratio.
        /// </summary>
        public DiscountCombinationType CombinationType { get; set; }
        
    }
}
