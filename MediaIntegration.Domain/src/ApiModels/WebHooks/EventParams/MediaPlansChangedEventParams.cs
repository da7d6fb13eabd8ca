using System.Collections.Generic;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams.Common;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    /// <summary>
    /// Параметры уведомлений об изменении плэйлистов
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaPlansChangedEventParams
    {
        /// <summary>
        /// Идентификаторы добавленных плэйлистов
        /// </summary>
        [JsonProperty(PropertyName = "addedIds")]
        public List<int> AddedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы изменённых плэйлистов
        /// </summary>
        [JsonProperty(PropertyName = "changedIds")]
        public List<int> ChangedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы удалённых плэйлистов
        /// </summary>
        [JsonProperty(PropertyName = "deletedIds")]
        public List<int> DeletedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы плэйлистов, которым изменился статус
        /// </summary>
        [JsonProperty(PropertyName = "statusChangedIds")]
        public List<ItemStatusParams<MediaPlanStatus>> StatusChangedIds { get; set; } = new List<ItemStatusParams<MediaPlanStatus>>();

        /// <summary>
        /// Идентификаторы плэйлистов, изменились ролики
        /// </summary>
        [JsonProperty(PropertyName = "spotsChangedIds")]
        public List<int> SpotsChangedIds { get; set; } = new List<int>();

        /// <summary>
        /// Идентификаторы плэйлистов, к которым добавлена связь с плеером
        /// </summary>
        [JsonProperty(PropertyName = "playersAddedIds")]
        public List<MediaPlanRelationChangedParams> PlayersAddedIds { get; set; } = new List<MediaPlanRelationChangedParams>();

        /// <summary>
        /// Идентификаторы плэйлистов, из которых удалена связь с плеером
        /// </summary>
        [JsonProperty(PropertyName = "playersDeletedIds")]
        public List<MediaPlanRelationChangedParams> PlayersDeletedIds { get; set; } = new List<MediaPlanRelationChangedParams>();
        
        /// <summary>
        /// Идентификаторы плэйлистов, к которым добавлена связь с сетевой конфигурацией
        /// </summary>
        [JsonProperty(PropertyName = "profilesAddedIds")]
        public List<MediaPlanRelationChangedParams> ProfilesAddedIds { get; set; } = new List<MediaPlanRelationChangedParams>();

        /// <summary>
        /// Идентификаторы плэйлистов, из которых удалена связь с сетевой конфигурацией
        /// </summary>
        [JsonProperty(PropertyName = "profilesDeletedIds")]
        public List<MediaPlanRelationChangedParams> ProfilesDeletedIds { get; set; } = new List<MediaPlanRelationChangedParams>();
    }


    /// <summary>
    /// Элемент уведомлений, связанный с изменением плэйлиста
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaPlanRelationChangedParams
    {
        /// <summary>
        /// Идентификатор плэйлиста
        /// </summary>
        [JsonProperty(PropertyName = "mediaPlanId")]
        public int MediaPlanId { get; set; }

        /// <summary>
        /// Идентификатор сущности, с которой изменилась связь с плэйлистом
        /// </summary>
        [JsonProperty(PropertyName = "relationId")]
        public int RelationId { get; set; }
    }
}
