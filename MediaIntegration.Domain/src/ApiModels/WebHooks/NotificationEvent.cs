/*
 * Wraps every webhook notification as a type tag plus an untyped payload, and builds each kind
 * through static factory methods. The payload shape follows Type: grid changes carry
 * BlocksChangedEventParams, while media plan, media item and player changes each carry their own
 * params class. A hook subscription change carries the callback header dictionary. Config-changed
 * and service-restarted events carry no payload.
 */
using System;
using System.Collections.Generic;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NotificationEvent
    {
        /// <summary>
        /// Тип уведомления
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public NotificationEventType Type { get; set; }
        
        /// <summary>
        /// Параметры (зависят от типа уведомления)
        /// </summary>
        [JsonProperty(PropertyName = "params")]
        public object Params { get; set; }
    }

    public static class NotificationEventFactory
    {
        /// <summary>
        /// Wraps both lists as given into one BlocksChangedEventParams; null arguments overwrite
        /// its empty-list defaults, so those fields would then serialize as null.
        /// </summary>
        public static NotificationEvent BuildGridChangedEvent(List<DateTime> grid_changed_dates, List<ScheduleFreeTimeInfo> free_time_infos)
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.GridChanged,
                Params = new BlocksChangedEventParams {GridChangedDates = grid_changed_dates, FreeTimeChangeInfos = free_time_infos}
            };
        }

        /// <summary>
        /// Leaves Params null, so under default serializer settings the event is written with its
        /// type and a null params field.
        /// </summary>
        public static NotificationEvent BuildConfigChangedEvent()
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.ConfigChanged,
            };
        }

        public static NotificationEvent BuildServiceRestartedEvent()
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.ServiceRestarted,
            };
        }

        public static NotificationEvent BuildMediaPlanChangedEvent(MediaPlansChangedEventParams changed_params)
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.MediaPlansChanged,
                Params = changed_params
            };
        }

        public static NotificationEvent BuildMediaItemChangedEvent(MediaItemsChangedEventParams changed_params)
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.MediaItemsChanged,
                Params = changed_params
            };
        }

        /// <summary>
        /// Uses the caller's header dictionary itself as the payload, so it serializes as a JSON
        /// object mapping header names to values.
        /// </summary>
        public static NotificationEvent BuildHookSubscriptionEvent(Dictionary<string, string> callback_custom_headers)
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.HookSubscriptionChanged,
                Params = callback_custom_headers
            };
        }

        public static NotificationEvent BuildPlayerChangedEvent(PlayersChangedEventParams changed_params)
        {
            return new NotificationEvent
            {
                Type = NotificationEventType.PlayersChanged,
                Params = changed_params
            };
        }
    }
}
