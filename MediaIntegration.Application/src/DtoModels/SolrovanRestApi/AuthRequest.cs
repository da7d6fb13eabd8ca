/*
 * Sends credentials as "login" and "password" and keeps the session they obtained, reporting
 * whether it is still usable.
 */
using Newtonsoft.Json;
using System;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AuthRequest
    {
        [JsonProperty(PropertyName = "login")]
        public string Login { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Has no JsonProperty, so opt-in serialization leaves it out of the request body.
        /// </summary>
        public SessionId SessionId { get; set; }

        public bool Authorized
        {
            get 
            {
                if (SessionId != null
                    && !string.IsNullOrEmpty(SessionId.Value)
                    && SessionId.Expires.HasValue)
                {
                    // Checked against local DateTime.Now; an expiry equal to now already counts as
                    // expired.
                    return SessionId.Expires.Value > DateTime.Now;
                }

                return false;
            }
        }
    }
}
