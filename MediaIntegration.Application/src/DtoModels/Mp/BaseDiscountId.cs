/*
 * Lists base discount and markup codes with fixed numeric values. Unknown is -1, no member has 5,
 * and the custom discounts start at 1000. An uninitialised value is 0, which matches no member.
 */
using CommonUtils;
using CommonUtils.Exceptions;
using MediaIntegration.Domain.D2Models;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public enum BaseDiscountId
    {
        Unknown = -1,
        FreePositionDiscount = 1,
        FirstPositionMarkup = 2,
        AmountDiscount = 3,
        SeasonDiscount = 4,
        SecondPositionMarkup = 6,
        ThirdPositionMarkup = 7,
        LastPositionMarkup = 8,
        BonusDiscount = 9,
        CovenanteeDiscount = 10,
        CustomVolumeDiscount = 1000,
        CustomSpotDiscount = 1001
    }
}
