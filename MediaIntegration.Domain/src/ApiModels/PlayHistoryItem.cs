using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// PlayTime is a non-nullable DateTime, so Required cannot detect a missing value; an absent
    /// time becomes DateTime.MinValue.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayHistoryItem
    {
        /// <summary>
        /// Идентификатор материала
        /// </summary>
        [JsonProperty(PropertyName = "mediaItemId")]
        public int MediaItemId { get; set; }

        /// <summary>
        /// UTC-время начала проигрывания
        /// Дата-время, когда воспроизведение должно было начаться
        /// </summary>
        [JsonProperty(PropertyName = "playTime")]
        [Required]
        public DateTime PlayTime { get; set; }

        /// <summary>
        /// Фактически воспроизведённое количество байт
        /// </summary>
        [JsonProperty(PropertyName = "playSize")]
        public int PlaySize { get; set; }
    }
}
