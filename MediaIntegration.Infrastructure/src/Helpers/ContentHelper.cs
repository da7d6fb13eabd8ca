using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace MediaIntegration.Infrastructure.Helpers
{
    /// <summary>
    /// Request bodies for the outgoing HTTP calls: JSON written by Newtonsoft (so the models'
    /// JsonProperty names apply) and multipart form data with one file part.
    /// </summary>
    public static class ContentHelper
    {
        public static StringContent GetStringContent(object model)
        {
            return new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
        }

        public static MultipartFormDataContent GetMultipartFormDataContent(HttpContent file_content, string file_name)
        {
            return new MultipartFormDataContent
            {
                { file_content, "file", file_name }
            };
        }
    }
}
