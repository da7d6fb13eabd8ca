/*
 * Tells how a discount is applied; an unset value reads as Auto, not Unknown.
 */
namespace MediaIntegration.Application.DtoModels.Mp
{
    public enum DiscountApplyMethodType
    {
        Unknown = -1,
        Auto = 0,
        Manual = 1,
        NotApply = 2,
    }
}
