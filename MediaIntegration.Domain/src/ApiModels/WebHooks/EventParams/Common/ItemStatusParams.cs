using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams.Common
{
    /// <summary>
    /// Generic over the status enum so playlists and media items share one shape; Id refers to
    /// whichever item the event concerns.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ItemStatusParams<TStatus>
    {
        /// <summary>
        /// Идентификатор плэйлиста
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Текущий статус
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public TStatus Status { get; set; }

        /// <summary>
        /// Сообщение (например причина смены статуса плэйлиста)
        /// </summary>
        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }
    }
}
