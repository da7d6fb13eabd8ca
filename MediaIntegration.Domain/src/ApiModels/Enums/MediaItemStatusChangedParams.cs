/*
 * Payload naming one media item by id together with its new status. The status travels as its name
 * through the enum's string converter.
 */
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.Enums
{
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaItemStatusChangedParams
    {
        [JsonProperty(PropertyName = "mediaItemId")]
        public int MediaItemId { get; set; }

        [JsonProperty(PropertyName = "status")]
        public MediaItemStatus Status { get; set; }
    }
}
