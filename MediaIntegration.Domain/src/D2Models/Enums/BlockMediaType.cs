/*
 * Kinds of block content, each value a single bit from 0x1 up to 0x40000000, with Undefined as
 * zero. Values serialize by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.D2Models.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BlockMediaType
    {
        Undefined = 0x0,
        Commercials = 0x1,
        News = 0x2,
        Program = 0x4,
        Music = 0x10,
        Block = 0x40000000
    }
}
