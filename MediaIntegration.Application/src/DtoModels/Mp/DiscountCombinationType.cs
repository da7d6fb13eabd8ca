/*
 * Tells whether discounts are combined by adding or by multiplying; an unset value reads as
 * Addition.
 */
namespace MediaIntegration.Application.DtoModels.Mp
{
    public enum DiscountCombinationType
    {
        Unknown = -1,
        Addition = 0,
        Multiplication = 1
    }
}
