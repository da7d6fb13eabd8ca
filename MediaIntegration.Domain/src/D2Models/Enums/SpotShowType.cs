using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.D2Models.Enums
{
    /// <summary>
    /// Serialized by name; BlockShow is the default.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SpotShowType
    {
        BlockShow,
        Sponsoring,
        DirectInclusion,
        /// <summary>
        /// A base cost that holds for every show type.
        /// </summary>
        All
    }
}
