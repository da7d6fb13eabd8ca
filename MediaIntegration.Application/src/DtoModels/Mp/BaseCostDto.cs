/*
 * Carries one base cost entry of a tariff scale, a Cost for an Hour on either a day code or a
 * specific Date, which BaseCostDtoExtensions reads to find the cost for a date and hour.
 */
using CommonUtils.Extensions;
using CommonUtils.Models;
using SelneVia.Helpers;
using SelneVia.Models;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class BaseCostDto : BaseTrackableDtoModel
    {
        public int TariffScaleID { get; set; }

        public System.DateTime? Date { get; set; }

        /// <summary>
        /// Holds one of the BASE_COST_* codes (0 to 10) from BaseCostDtoExtensions; GroupByDay
        /// skips entries whose Day is null.
        /// </summary>
        public short? Day { get; set; }

        public decimal Cost { get; set; }

        public short? Hour { get; set; }

        public SpotShowType ShowType { get; set; }

        public short? TariffType { get; set; }

        public int SpotDuration { get; set; }

        public int? BroadcastID { get; set; }

        public bool? Holiday { get; set; }

        public virtual TariffScaleDto TariffScale { get; set; }
    }
}
