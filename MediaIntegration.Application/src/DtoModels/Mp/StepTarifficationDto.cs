/*
 * Carries one tariff step: the id of its scale, a decimal duration range and a ratio.
 */
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class StepTarifficationDto : BaseTrackableDtoModel
    {
        public int TariffScaleId { get; set; }

        public decimal MinDuration { get; set; }

        /// <summary>
        /// The value Int16.MaxValue makes IsBorder treat this step as having no upper bound.
        /// </summary>
        public decimal MaxDuration { get; set; }

        public decimal Ratio { get; set; }
    }
}
