/*
 * Kinds of change a webhook notification can report, written to JSON by name. None is the zero
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.ApiModels.WebHooks
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NotificationEventType
    {
        None,
        ServiceRestarted,
        GridChanged,
        MediaItemsChanged,
        MediaPlansChanged,
        HookSubscriptionChanged,
        PlayersChanged,
        ConfigChanged,
    }
}
