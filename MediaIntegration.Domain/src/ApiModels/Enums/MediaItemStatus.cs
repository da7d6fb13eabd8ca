using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.ApiModels.Enums
{
    /// <summary>
    /// Serialized by name; New is 0 and so is the default value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MediaItemStatus : int
    {
        New,
        Approved,
        Declined,
        /// <summary>
        /// No known status; the change trackers send no status for it.
        /// </summary>
        Undefined
    }
}
