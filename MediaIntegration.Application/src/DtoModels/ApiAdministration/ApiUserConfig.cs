using MediaIntegration.Domain.ApiModels.Configs;
using Newtonsoft.Json;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    /// <summary>
    /// The settings stored as JSON in ApiUsers.configJson. A user without "apiConfig" has no
    /// integration settings; one without "allowedBlocks" is Blocked.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ApiUserConfig
    {
        [JsonProperty(PropertyName = "apiConfig")]
        public IntegrationApiConfig ApiConfig { get; set; }

        [JsonProperty(PropertyName = "allowedBlocks")]
        public AllowedBlocks AllowedBlocks { get; set; }
    }
}
