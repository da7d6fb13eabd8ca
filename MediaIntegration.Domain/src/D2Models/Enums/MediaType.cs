/*
 * Kind of a media item, numbered 0 to 5 with Undefined as 0, and written to JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.D2Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MediaType
    {
        Undefined = 0,
        Commercials = 1,
        Jingles = 2,
        Music = 3,
        Program = 4,
        News = 5,
    }
}
