namespace MediaIntegration.Application.DtoModels.Mp
{
    /// <summary>
    /// Zero is Addition, so the default is to sum discounts rather than multiply them.
    /// </summary>
    public enum DiscountCombinationType
    {
        Addition = 0,
        Multiplication = 1
    }
}
