/*
 * Tells whether an adjustment is a discount or a margin; an unset value reads as Discount.
 */
namespace MediaIntegration.Application.DtoModels.Mp
{
    public enum DiscountApplyType
    {
        Unknown = -1,
        Discount = 0,
        Margin = 1,
        None = 2,
    }
}
