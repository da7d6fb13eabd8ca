/*
 * Payload of the grid-changed notification: the dates whose grid changed plus, per schedule, the
 * blocks whose free time changed. Both lists start empty, so a fresh instance serializes as empty
 * arrays, not nulls.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BlocksChangedEventParams
    {
        /// <summary>
        /// Даты, которые изменились
        /// </summary>
        [JsonProperty(PropertyName = "gridChangedDates")]
        public List<DateTime> GridChangedDates { get; set; } = new List<DateTime>();

        /// <summary>
        /// Информация по изменению свободного времени
        /// </summary>
        [JsonProperty(PropertyName = "freeTimeChangeInfos")]
        public List<ScheduleFreeTimeInfo> FreeTimeChangeInfos { get; set; } = new List<ScheduleFreeTimeInfo>();
    }
}
