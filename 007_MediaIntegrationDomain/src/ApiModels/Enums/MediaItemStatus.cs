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
        Declined
    }
}
