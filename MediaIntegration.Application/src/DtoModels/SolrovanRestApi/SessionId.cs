using System;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    /// <summary>
    /// The session handed out at sign-in: the value for the session header and its expiry.
    /// </summary>
    public class SessionId
    {
        public string Value { get; set; }

        public DateTime? Expires { get; set; }
    }
}
