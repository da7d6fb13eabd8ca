using System.Collections.Generic;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    /// <summary>
    /// Параметры уведомлений об изменении плееров
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PlayersChangedEventParams
    {
        /// <summary>
        /// Идентификаторы добавленных плееров
        /// </summary>
        [JsonProperty(PropertyName = "addedIds")]
        public List<int> AddedIds { get; set; } = new List<int>();
        
        /// <summary>
        /// Идентификаторы удалённых плееров
        /// </summary>
        [JsonProperty(PropertyName = "deletedIds")]
        public List<int> DeletedIds { get; set; } = new List<int>();
        
        /// <summary>
        /// Идентификаторы плееров со сброшенным севшим с регистрацией соединением
        /// </summary>
        [JsonProperty(PropertyName = "lastSyncChangedIds")]
        public List<int> LastSyncChangedIds { get; set; } = new List<int>();
    }
}
