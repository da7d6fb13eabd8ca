using System.IO;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AspNetCoreUtils.CustomActionResult
{
    /// <summary>
    /// Passes on a stream read from another server together with the length and range of that
    /// server's reply, which a forward-only stream cannot tell by itself.
    /// </summary>
    public class FileStreamWithLengthResult : FileStreamResult
    {
        public FileStreamWithLengthResult(Stream stream, string contentType, long? length, ContentRangeHeaderValue contentRange)
            : base(stream, contentType)
        {
            Length = length;
            ContentRange = contentRange;
        }

        public long? Length { get; }

        public ContentRangeHeaderValue ContentRange { get; }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            // A reply that carried Content-Range is a part of the file, so it goes on as 206.
            if (ContentRange != null)
            {
                response.StatusCode = StatusCodes.Status206PartialContent;
                response.Headers.ContentRange = ContentRange.ToString();
            }

            if (Length.HasValue)
            {
                response.ContentLength = Length;
            }

            return base.ExecuteResultAsync(context);
        }
    }
}
