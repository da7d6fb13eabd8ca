/*
 * States of a media plan, numbered 1 to 7 and serialized by name. Each state is a key of the
 * change-status permission map.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.ApiModels.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MediaPlanStatus : int
    {
        New = 1,
        Agreed,
        Reserved,
        Approved,
        OnAir,
        Blocked,
        Closed,
    }
}
