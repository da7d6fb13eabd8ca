using System.Collections.Generic;
using Newtonsoft.Json;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// The settings stored as JSON in ApiUserHooks.configJson.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ApiUserHookConfig
    {
        /// <summary>
        /// Headers added to every event posted to the hook.
        /// </summary>
        [JsonProperty(PropertyName = "callbackHeaders")]
        public Dictionary<string, string> CallbackHeaders { get; set; }
    }
}
