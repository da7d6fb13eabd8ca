/*
 * Computes the cost of one media-plan position or one telemetry play-history item from a tariff
 * scale, the plan's used discounts and the plan settings. Both public overloads first work out a
 * duration in milliseconds and then share one private calculation. That calculation finds the base
 * cost for the position's date and turns it into a price by scale type. It then applies a
 * position-type markup or the free-position discount, next either custom spot discounts or that
 * growth, and last either the bonus discount or capped volume discounts. A missing base cost, or a
 * None or ForStepping scale type, gives zero.
 */
using System.Collections.Generic;
using System.Linq;
using MediaIntegration.Domain.ApiModels;
using MediaPlanner;

namespace MediaIntegration.Application.DtoModels.Mp.Helpers
{
    public static class MpPositionCostHelper
    {
        /// <summary>
        /// With planned duration chosen, planned_duration is read as milliseconds and rounded to
        /// whole seconds, so 29600 gives 30 and then 30000. Otherwise runtime is read as seconds. A
        /// zero second count, including a planned value that rounds to 0, falls back to the
        /// DefaultSpotDuration value, which is returned as is and not multiplied by 1000.
        /// </summary>
        static int GetDuration(bool use_planned_duration, int planned_duration, int runtime, MpSettings mp_settings)
        {
            var duration = use_planned_duration ? (int) System.Math.Round(planned_duration / 1000d) : runtime;
            return duration != 0 ? duration * 1000 : mp_settings.DefaultSpotDuration.Value;
        }

        public static decimal CalculatePositionCost(IMpPosition mp_position, MpPhonogramDto mp_ph, PhDto ph, ICollection<MpUsedDiscountDto> discounts, TariffScaleDto tariff_scale, 
            MpSettings mp_settings)
        {
            // A null UsePlannedDuration counts as false, so the phonogram's Runtime in seconds is
            // used instead of its Duration in milliseconds.
            var duration = GetDuration(mp_ph.UsePlannedDuration ?? default, ph.Duration, ph.Runtime, mp_settings);
            return CalculatePositionCost(mp_position, duration, discounts, tariff_scale, mp_settings);
        }
        
        public static decimal CalculatePositionCost(TelemetryPlayHistoryItemDto item, ICollection<MpUsedDiscountDto> discounts, TariffScaleDto tariff_scale, 
            MpSettings mp_settings)
        {
            // The item passes its PlaySize as the runtime in seconds, and passes itself as the
            // position below.
            var duration = GetDuration(item.UsePlannedDuration, item.PlannedDuration, item.PlaySize, mp_settings);
            return CalculatePositionCost(item, duration, discounts, tariff_scale, mp_settings);
        }
        
        static decimal CalculatePositionCost(IMpPosition mp_position, int duration, ICollection<MpUsedDiscountDto> discounts, TariffScaleDto tariff_scale, 
            MpSettings mp_settings)
        {
            decimal price = default;
            var cost = tariff_scale.MpBaseCosts.FindBaseCost(mp_position.Date);
            // With no base cost for the position's date, no discount is looked at.
            if (cost == null) return decimal.Zero;
            
            var scale_type = cost.GetTariffScaleType();
            switch (scale_type)
            {
                case TariffScaleType.None:
                    return decimal.Zero;

                case TariffScaleType.PerSecond:
                    // Duration is in milliseconds, so a cost of 50 per second over 30000 gives
                    // 1500, which is then rounded with the configured precision and type.
                    price = RoundHelper.Round(cost.Cost * duration / 1000.0m,
                        mp_settings.RoundPrecision.Value, mp_settings.PrecisionType.Value);
                    break;

                case TariffScaleType.ForPlacement:
                    price = cost.Cost;
                    break;

                case TariffScaleType.ForStepping:
                    return decimal.Zero;
            }
            
            decimal growth;
            // For a position-type discount, growth is that discount's percent of price; a missing
            // or disabled discount gives zero growth.
            if (mp_position.IsSpecialPositionDiscount()) // Discount by type
            {
                var mp_discount_id = mp_position.GetBaseDiscountId();
                var spec_discount = discounts.GetUsedDiscountById(mp_discount_id);
                growth = spec_discount.GetSpecialDiscountGrowth(price);
            }
            else // For other discounts - free positions discount
            {
                var free_position_discount = discounts.GetUsedDiscountById(BaseDiscountId.FreePositionDiscount);
                // Growth is negated here, so a free-position value of 100 on a price of 1500 gives
                // -1500 and the position ends up free.
                growth = decimal.MinusOne * free_position_discount.GetSpecialDiscountGrowth(price);
            }
            
            var discounts_identifiers = mp_position.GetDiscountsIdentifiers();
            if (discounts_identifiers.Count > 0)
            {
                // Growth is expressed as a percent of price so it can join the additive discounts
                // as the base value. For example, growth 150 on price 1500 gives 10; with one
                // additive custom discount of 20 of type Discount, the ratio is 1 + (10 - 20) /
                // 100 = 0.9.
                var percent = (price == decimal.Zero ? decimal.Zero : (growth * 100 / price));
                var ratio = discounts
                    .Where(d => d.BaseId == BaseDiscountId.CustomSpotDiscount && discounts_identifiers.Contains(d.Id))
                    .ToList()
                    .GetCmnDiscountRatio(percent);
                price *= ratio;
            }
            else
            {
                // Without custom discounts, growth is added directly.
                price += growth;
            }

            // A bonus position takes the bonus discount percent off and skips volume discounts
            // entirely.
            if (mp_position.IsBonus)
            {
                var spec_discount = discounts.GetUsedDiscountById(BaseDiscountId.BonusDiscount);
                return price - spec_discount.GetSpecialDiscountGrowth(price);
            }

            // Volume discounts are enabled ones with no base id or a base id outside the
            // spot-discount set, folded from base 0, so none at all gives ratio 1.
            var base_volume_discount_ratio = discounts
                .Where(d => d.Enabled && d.GetBaseDiscountType() == BaseDiscountType.VolumeDiscount)
                .ToList()
                .GetCmnDiscountRatio();
            var volume_discount_percent = (decimal.One - base_volume_discount_ratio) * 100;
            // MaxPercent caps the discount: 12% from the ratio with MaxPercent 10 gives factor
            // 0.9.
            volume_discount_percent = System.Math.Min(volume_discount_percent, tariff_scale.MaxPercent);
            var factor = (100 - volume_discount_percent) / 100;
            return price * factor;
        } 
    }
}
