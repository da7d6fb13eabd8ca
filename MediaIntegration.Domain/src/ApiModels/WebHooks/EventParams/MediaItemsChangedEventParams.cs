using System.Collections.Generic;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams.Common;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    /// <summary>
    /// Параметры уведомлений об изменении материалов
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaItemsChangedEventParams
    {
        /// <summary>
        /// Идентификаторы добавленных материалов
        /// </summary>
        [JsonProperty(PropertyName = "addedIds")]
        public List<int> AddedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы изменённых материалов
        /// </summary>
        [JsonProperty(PropertyName = "changedIds")]
        public List<int> ChangedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы удалённых материалов
        /// </summary>
        [JsonProperty(PropertyName = "deletedIds")]
        public List<int> DeletedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы материалов, которым изменился статус
        /// </summary>
        [JsonProperty(PropertyName = "statusChangedIds")]
        public List<ItemStatusParams<MediaItemStatus>> StatusChangedIds { get; set; } = new List<ItemStatusParams<MediaItemStatus>>();
    }
}
