/*
 * Lists tariff scale kinds with explicit integer values.
 */
namespace MediaIntegration.Domain.ApiModels
{
    public enum TariffScaleType
    {
        /// <summary>
        /// Because None is -1, an unset field's default of zero reads as PerSecond.
        /// </summary>
        None = -1,
        PerSecond = 0,
        ForPlacement = 1,
        ForStepping = 2
    }
}
