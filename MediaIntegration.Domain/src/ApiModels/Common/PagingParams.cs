/*
 * Request and response shapes for paging. PagingParams names a zero-based page and a page size,
 * and both are optional. PagingResult adds the total item count and the items of the chosen page.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MediaIntegration.Domain.ApiModels.Common
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PagingParams
    {
        /// <summary>
        /// If Page or PerPage is left null, PagingResultFactory returns every item as a single
        /// page.
        /// </summary>
        [JsonProperty(PropertyName = "page")]
        public int? Page { get; set; }

        [JsonProperty(PropertyName = "perPage")]
        public int? PerPage { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class PagingResult<T> : PagingParams
    {
        [JsonProperty(PropertyName = "total")]
        public int Total { get; set; }

        [JsonProperty(PropertyName = "pageItems")]
        public List<T> PageItems { get; set; }
    }
}
