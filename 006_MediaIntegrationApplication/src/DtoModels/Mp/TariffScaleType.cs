using SelneVia;

namespace MediaIntegration.Application.DtoModels.Mp
{
    /// <summary>
    /// None is -1, so zero is a real scale (PerSecond) and cannot be used to mean unset.
    /// </summary>
    public enum TariffScaleType
    {
        None = -1,
        // Интервалы: интервал(секунды) - цена за секунду выхода
        PerSecond = 0,
        // Количество выходов: количество выходов в пакете - цена за пакет
        ForPlacement = 1,
        // Количество выходов: количество выходов - цена за секунду выхода
        ForStepping = 2
    }
}
