/*
 * Finds a plan's discounts by base id, sorts them into spot and volume types, and folds a list of
 * them into one price ratio.
 */
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static class MpUsedDiscountDtoExtensions
    {
        /// <summary>
        /// Returns the first match only, or null when none matches; GetSpecialDiscountGrowth
        /// accepts that null.
        /// </summary>
        public static MpUsedDiscountDto? GetUsedDiscountById(this IEnumerable<MpUsedDiscountDto> discounts, BaseDiscountId base_discount_id)
        {
            return discounts.FirstOrDefault(x => x.BaseId == base_discount_id);
        }
     
        /// <summary>
        /// CustomSpotDiscount counts as a spot discount here but is not special in
        /// IsSpecialDiscount. It is therefore kept out of volume discounts, yet it is still folded
        /// by GetCmnDiscountRatio.
        /// </summary>
        public static BaseDiscountType GetBaseDiscountType(this MpUsedDiscountDto used_discount)
        {
            if (used_discount.BaseId == null) return BaseDiscountType.VolumeDiscount;
            switch (used_discount.BaseId)
            {
                case BaseDiscountId.FreePositionDiscount:
                case BaseDiscountId.FirstPositionMarkup:
                case BaseDiscountId.SecondPositionMarkup:
                case BaseDiscountId.ThirdPositionMarkup:
                case BaseDiscountId.LastPositionMarkup:
                case BaseDiscountId.BonusDiscount:
                case BaseDiscountId.CustomSpotDiscount: return BaseDiscountType.SpotDiscount;
            }
            return BaseDiscountType.VolumeDiscount;
        }

        /// <summary>
        /// A signed percent of the base: 1500 with value 10 gives 150. A null or disabled discount
        /// gives zero.
        /// </summary>
        public static decimal GetSpecialDiscountGrowth(this MpUsedDiscountDto? discount, decimal base_growth)
        {
            if (discount == null || !discount.Enabled) return decimal.Zero;
            return base_growth * (decimal) discount.Value / 100;
        }

        // if we need sum of all discounts rates set (base_value = 100)
        public static decimal GetCmnDiscountRatio(this IEnumerable<MpUsedDiscountDto> discounts, decimal base_value = decimal.Zero)
        {
            // Additive values are summed onto base_value in percent points, with Discount types
            // negated and any other apply type added. The sum becomes a factor and then
            // multiplicative rates apply. For example, base 0 with additive Discount 10 and Margin
            // 5 gives 0.95, and a multiplicative Discount 20 then gives 0.76. An empty list with
            // base 0 gives 1.
            var ratio = base_value;
            // Disabled and special discounts are dropped even if the caller passes them; a
            // discount with another combination type is ignored by both loops.
            var enabled_non_special_discounts = discounts.Where(d => d.Enabled && !d.IsSpecialDiscount()).ToList();
            
            foreach (var discount in enabled_non_special_discounts.Where(x => x.CombinationType == DiscountCombinationType.Addition))
            {
                var value = discount.ApplyType == DiscountApplyType.Discount ? -(decimal)discount.Value : (decimal)discount.Value;
                ratio += value;
            }
            ratio = decimal.One + ratio / 100;

            foreach (var discount in enabled_non_special_discounts.Where(x => x.CombinationType == DiscountCombinationType.Multiplication))
            {
                decimal rate = discount.GetDiscountRate();
                ratio *= rate;
            }
            
            return ratio;
        }
        
        /// <summary>
        /// CustomSpotDiscount is not special, so it survives the filter in GetCmnDiscountRatio.
        /// </summary>
        private static bool IsSpecialDiscount(this MpUsedDiscountDto used_discount)
        {
            if (used_discount.BaseId == null) return false;
            
            switch (used_discount.BaseId)
            {
                case BaseDiscountId.FreePositionDiscount:
                case BaseDiscountId.FirstPositionMarkup:
                case BaseDiscountId.SecondPositionMarkup:
                case BaseDiscountId.ThirdPositionMarkup:
                case BaseDiscountId.LastPositionMarkup:
                case BaseDiscountId.BonusDiscount: return true; 
            }
            return false;
        }

        /// <summary>
        /// Value 20 gives 1.2 for Margin and 0.8 for any other apply type.
        /// </summary>
        private static decimal GetDiscountRate(this MpUsedDiscountDto used_discount)
        {
            decimal rate = (decimal)used_discount.Value / 100;
            return used_discount.ApplyType == DiscountApplyType.Margin ? decimal.One + rate : decimal.One - rate;
        }
    }
}
