/*
 * Placement rules for a media item, numbered 0 to 5 with ClockBound as the zero default, and
 * written to JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.D2Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlacementMethod
    {
        ClockBound = 0,
        Unbound = 1,
        FirstInBlock = 2,
        SecondInBlock = 3,
        ThirdInBlock = 4,
        LastInBlock = 5,
    }
}
