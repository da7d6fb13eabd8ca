using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Adds the schedule, status and description to the client-defined id and name of the base
    /// class.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaPlanInfo : MediaPlan
    {
        /// <summary>
        /// Идентификатор расписания
        /// </summary>
        [JsonProperty(PropertyName = "scheduleId")]
        public int ScheduleId { get; set; }

        /// <summary>
        /// Пояснение (причины отмены, необходимые медиаагенту и т.п.)
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Текущий статус плэйлиста
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public MediaPlanStatus Status { get; set; }
    }
}
