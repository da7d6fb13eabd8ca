using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Параметры для плэйлиста, меняющего статус
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaPlanStatusChangedParams
    {
        /// <summary>
        /// Идентификатор плэйлиста, заданный клиентом
        /// </summary>
        [JsonProperty(PropertyName = "mediaPlanId")]
        public int MediaPlanId { get; set; }

        /// <summary>
        /// Новый статус
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public MediaPlanStatus Status { get; set; }
    }
}
