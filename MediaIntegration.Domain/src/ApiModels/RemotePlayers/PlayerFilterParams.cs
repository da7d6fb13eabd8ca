using System.Collections.Generic;
using MediaIntegration.Domain.ApiModels.Common;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.RemotePlayers
{
    /// <summary>
    /// Фильтр результирующего диапазона для методов, возвращающих информацию по плеерам
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayerFilterParams : PagingParams
    {
        /// <summary>
        /// Включает в результат плееры с идентификаторами из диапазона (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "idsIncludeIn")]
        public List<int> IdsIncludeIn { get; set; }

        /// <summary>
        /// Наименования плееров, начинающиеся с (нет учета регистра), выборка всех плееров если пусто или null
        /// </summary>
        [JsonProperty(PropertyName = "nameStartWith")]
        public string NameStartWith { get; set; }

        /// <summary>
        /// Идентификатор расписания (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "scheduleId")]
        public int? ScheduleId { get; set; }

        /// <summary>
        /// Статус синхронизации (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "syncEnabled")]
        public bool? SyncEnabled { get; set; }

        /// <summary>
        /// Статус доставки материалов  (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "playbackEnabled")]
        public bool? PlaybackEnabled { get; set; }
    }
}
