using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Cost of one hour of a day; SpotDuration is in milliseconds, matching the other duration
    /// fields.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class HourCostInfo
    {
        /// <summary>
        /// Час
        /// </summary>
        [JsonProperty(PropertyName = "hour")]
        public int Hour { get; set; }

        /// <summary>
        /// Стоимость
        /// </summary>
        [JsonProperty(PropertyName = "cost")]
        public decimal Cost { get; set; }

        /// <summary>
        /// Продолжительность спота (мсек)
        /// </summary>
        [JsonProperty(PropertyName = "spotDuration")]
        public int SpotDuration { get; set; }

        /// <summary>
        /// Тип тарифной сетки
        /// </summary>
        [JsonProperty(PropertyName = "tariffType")]
        public TariffScaleType TariffType { get; set; }
    }
}
