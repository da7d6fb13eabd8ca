/*
 * Sorts base discounts into volume and spot kinds; an unset value reads as VolumeDiscount.
 */
namespace MediaIntegration.Application.DtoModels.Mp
{
    public enum BaseDiscountType
    {
        VolumeDiscount = 0,
        SpotDiscount = 1
    }
}
