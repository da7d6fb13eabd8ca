/*
 * Maps one JSON step object with minDuration, maxDuration and ratio fields onto decimal properties
 * through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// OptIn makes the serializer handle only members marked with JsonProperty.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class StepTariffication
    {
        [JsonProperty(PropertyName = "minDuration")]
        public decimal MinDuration { get; set; }
        [JsonProperty(PropertyName = "maxDuration")]
        public decimal MaxDuration { get; set; }
        [JsonProperty(PropertyName = "ratio")]
        public decimal Ratio { get; set; }
    }
}
