using System.ComponentModel.DataAnnotations;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Required applies to Name only when validated through DataAnnotations; the JSON serializer
    /// does not enforce it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaItem
    {
        /// <summary>
        /// Идентификатор материала
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Тип материала
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public MediaType Type { get; set; }

        /// <summary>
        /// Название материала
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Продолжительность материала в мсек
        /// Не содержимое видео, а сразу продолжительность
        /// </summary>
        [JsonProperty(PropertyName = "duration")]
        public int Duration { get; set; }
    }
}
