/*
 * Carries a network's id, name and location through the JSON API; with opt-in serialization only
 * the three marked properties are read or written.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NetworkInfo
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        [Required]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }
    }
}
