using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Статистика использования материала в плэйлистах
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaItemMpStat
    {
        /// <summary>
        /// Идентификатор материала
        /// </summary>
        [JsonProperty(PropertyName = "mediaItemId")]
        public int MediaItemId { get; set; }

        /// <summary>
        /// Материал используется в одном или нескольких активных плэйлистах
        /// </summary>
        [JsonProperty(PropertyName = "includedInActiveMp")]
        public bool IncludedInActiveMp { get; set; }

        /// <summary>
        /// Материал используется в одном или нескольких будущих плэйлистах
        /// ВНИМАНИЕ: в нескольких активных плэйлистах материал (и любой другой медиаматериал) может быть лишь один
        /// </summary>
        [JsonProperty(PropertyName = "includedInFutureMp")]
        public bool IncludedInFutureMp { get; set; }
    }
}
