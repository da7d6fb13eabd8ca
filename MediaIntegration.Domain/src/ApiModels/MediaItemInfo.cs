using System;
using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Extends MediaItem, so the id, type, name and duration keys from the base class are
    /// serialized too.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaItemInfo : MediaItem
    { 
        /// <summary>
        /// Текущий статус материала
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public MediaItemStatus Status { get; set; }

        /// <summary>
        /// Дата и время последнего изменения материала в базе данных сервера Media1Network
        /// </summary>
        [JsonProperty(PropertyName = "lastModified")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Дата-время создания материала
        /// </summary>
        [JsonProperty(PropertyName = "created")]
        public DateTime Created { get; set; }

        /// <summary>
        /// Время, отведенное материалу в блоке (мсек), как длительность
        /// </summary>
        [JsonProperty(PropertyName = "runtime")]
        public int Runtime { get; set; }
    }
}
