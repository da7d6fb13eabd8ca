/*
 * Converts ApiUserHookConfig to and from the JSON kept in a hook's configJson, using Newtonsoft's
 * default settings.
 */
using Newtonsoft.Json;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    public static class ApiUserHookDtoConfigHelper
    {
        /// <summary>
        /// An empty configJson gives a hook without extra headers.
        /// </summary>
        public static ApiUserHookConfig Deserialize(string config_json)
        {
            if (string.IsNullOrEmpty(config_json))
            {
                return new ApiUserHookConfig();
            }

            // A JSON literal null deserializes to null, so it also falls back to an empty config.
            return JsonConvert.DeserializeObject<ApiUserHookConfig>(config_json) ?? new ApiUserHookConfig();
        }

        public static string Serialize(ApiUserHookConfig config)
        {
            return JsonConvert.SerializeObject(config);
        }
    }
}
