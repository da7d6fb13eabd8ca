using System;
using System.Collections.Generic;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Фильтр результирующего диапазона для методов, возвращающих информацию по материалам
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MediaItemsFilterParams : PagingParams
    {
        /// <summary>
        /// Включает в результат материалы с идентификаторами из диапазона (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "idsIncludeIn")]
        public List<int> IdsIncludeIn { get; set; }

        /// <summary>
        /// Исключает из результата материалы с идентификаторами из диапазона (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "idsExcludeIn")]
        public List<int> IdsExcludeIn { get; set; }

        /// <summary>
        /// Материалы добавленные после (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "createdAfter")]
        public DateTime? CreatedAfter { get; set; }

        /// <summary>
        /// Материалы добавленные перед (в случае null, фильтр не применяется)
        /// </summary>
        [JsonProperty(PropertyName = "createdBefore")]
        public DateTime? CreatedBefore { get; set; }

        /// <summary>
        /// Наименования материалов, начинающиеся с (нет учета регистра), выборка всех материалов если пусто или null
        /// </summary>
        [JsonProperty(PropertyName = "nameStartWith")]
        public string NameStartWith { get; set; }

        /// <summary>
        /// Типы материалов
        /// </summary>
        [JsonProperty(PropertyName = "mediaTypes")]
        public List<MediaType> MediaTypes { get; set; }
    }
}
