/*
 * An authentication reply: the session id string from "sessionId" and user details from
 * "userInfo".
 */
using Newtonsoft.Json;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AuthResponse
    {
        [JsonProperty(PropertyName = "sessionId")]
        public string SessionId { get; set; }

        [JsonProperty(PropertyName = "userInfo")]
        public UserInfo UserInfo { get; set; }
    }
}
