using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks
{
    /// <summary>
    /// CallbackCustomHeaders is serialized under the key callbackHeaders, not under its property
    /// name.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class WebHookSubscription
    {
        /// <summary>
        /// URL для обратного вызова
        /// </summary>
        [JsonProperty(PropertyName = "callbackUrl")]
        [Required]
        public string CallbackUrl { get; set; }

        /// <summary>
        /// Пользовательские заголовки для обратного вызова
        /// </summary>
        [JsonProperty(PropertyName = "callbackHeaders")]
        public Dictionary<string, string> CallbackCustomHeaders { get; set; }
    }
}
