using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// IgnoreByMediaPlaner carries JsonIgnore and is used only on the server side, so clients never
    /// see or set it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaPlan
    {
        /// <summary>
        /// Идентификатор плэйлиста, заданный клиентом
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Наименование плэйлиста, заданное клиентом
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Плэйлист игнорируется в медиапланере
        /// </summary>
        [JsonIgnore]
        public bool IgnoreByMediaPlaner { get; set; }
    }
}
