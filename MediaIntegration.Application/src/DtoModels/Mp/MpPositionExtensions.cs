/*
 * Reads discount and placement data off an IMpPosition. GetDiscountsIdentifiers parses the
 * semicolon-separated DiscountsEnum string into ints. GetBaseDiscountId maps the PlacementMethod
 * to the base discount or markup that prices the position, and IsSpecialPositionDiscount tells
 * whether that mapping is a markup.
 */
using MediaIntegration.Domain.D2Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static class MpPositionExtensions
    {
        #region CustomMethods

        /// <summary>
        /// For example, "3;7;12" gives [3, 7, 12], and null or empty gives an empty list.
        /// Convert.ToInt32 throws FormatException for any piece that is not a number, including the
        /// empty piece that a trailing ';' produces.
        /// </summary>
        public static List<int> GetDiscountsIdentifiers(this IMpPosition mp_position)
        {
            if (!string.IsNullOrEmpty(mp_position.DiscountsEnum))
            {
                return new List<int>(mp_position.DiscountsEnum.Split(';').Select(x => Convert.ToInt32(x)).ToList());
            }
            else
            {
                return new List<int>();
            }
        }

        public static BaseDiscountId GetBaseDiscountId(this IMpPosition mp_position)
        {
            // ClockBound is priced like a free position. Any value not listed throws, so a new
            // PlacementMethod member needs a case here.
            return mp_position.PlacementMethod switch
            {
                PlacementMethod.ClockBound => BaseDiscountId.FreePositionDiscount,
                PlacementMethod.Unbound => BaseDiscountId.FreePositionDiscount,
                PlacementMethod.FirstInBlock => BaseDiscountId.FirstPositionMarkup,
                PlacementMethod.SecondInBlock => BaseDiscountId.SecondPositionMarkup,
                PlacementMethod.ThirdInBlock => BaseDiscountId.ThirdPositionMarkup,
                PlacementMethod.LastInBlock => BaseDiscountId.LastPositionMarkup,
                _ => throw new ArgumentOutOfRangeException("PlacementMethod", mp_position.PlacementMethod, null)
            };
        }

        /// <summary>
        /// True exactly for the methods that map to a markup in GetBaseDiscountId; ClockBound and
        /// Unbound give false.
        /// </summary>
        public static bool IsSpecialPositionDiscount(this IMpPosition mp_position)
        {
            return mp_position.PlacementMethod == PlacementMethod.FirstInBlock ||
                mp_position.PlacementMethod == PlacementMethod.SecondInBlock ||
                mp_position.PlacementMethod == PlacementMethod.ThirdInBlock ||
                mp_position.PlacementMethod == PlacementMethod.LastInBlock;
        }

        #endregion CustomMethods
    }
}
