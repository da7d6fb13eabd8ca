using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    /// <summary>
    /// The body of api/Phonograms/Actions/Category: what to do with the phonograms PhIds in
    /// respect of the category CategoryId (Move takes them out of their other categories).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PhCategoryAction
    {
        public ActionType Action { get; set; }

        public int CategoryId { get; set; }

        public List<int> PhIds { get; set; }
    }
}
