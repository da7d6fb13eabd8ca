/*
 * Wraps a remote REST service for phonograms, file downloads, schedule slices and the license key
 * around one injected HttpClient. Each public method builds an HttpRequestMessage, passes it to
 * Authorize to attach a session header, and only then sends it through GetHttpResponseMessage.
 * That sender returns only successful responses and turns every transport failure or error status
 * into a BusinessException or PublicBusinessException. Successful bodies are deserialized with
 * Newtonsoft.Json, except for downloads, which are streamed back. The session obtained at sign-in
 * is kept on the caller's AuthRequest object, not in this service, so it is shared by every call
 * that passes the same object.
 */
using MediaIntegration.Application.Services;
using MediaIntegration.Application.Configs;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using AspNetCoreUtils.CustomActionResult;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using Microsoft.AspNetCore.StaticFiles;
using System.Net;
using CommonUtils.Exceptions;
using Newtonsoft.Json;
using System;
using Microsoft.AspNetCore.WebUtilities;
using CommonUtils.Helpers;
using MediaIntegration.Infrastructure.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace MediaIntegration.Infrastructure.Services
{
    public class SolrovanRestApiService : ISolrovanRestApiService
    {
        /// <summary>
        /// The service name is the prefix or subject of every error message this class raises, so
        /// callers can tell these failures apart from local ones.
        /// </summary>
        private const string SOLROVAN_API_SERVICE = "SolrovanAPIService";
        private const string SOLROVAN_API_SERVICE_IS_NOT_AVAILABLE = SOLROVAN_API_SERVICE + " is not available";
        private const string SOLROVAN_API_SERVICE_INTERNAL_ERROR = "Internal Error in " + SOLROVAN_API_SERVICE;
        private const string SOLROVAN_API_SERVICE_FAIL_GET_PROBLEM_DETAILS = SOLROVAN_API_SERVICE + ": fail get ProblemDetails";
        /// <summary>
        /// Custom request headers: the session header carries the value set by Authorize, and the
        /// other two carry the schedule query parameters for the slice lookups.
        /// </summary>
        private const string SESSION_ID_HEADER = "DigiW-SessionId";
        private const string MEDIA_PLAN_DATE_HEADER = "MediaPlanDate";
        private const string SCHEDULE_ID_HEADER = "ScheduleId";

        /// <summary>
        /// Relative paths that are resolved against the BaseAddress set in the constructor.
        /// Downloads and slice lookups append an id as an extra path segment.
        /// </summary>
        private const string AUTH_URI = "api/Authorization";
        private const string PH_URI = "api/Phonogram";
        private const string PHS_URI = "api/Phonograms";
        private const string DOWNLOAD_URI = "api/Download";
        private const string PH_CATEGORY_ACTIONS = "api/Phonograms/Actions/Category";
        private const string LICENSE_KEY_URI = "api/Info/LicenseKey";
        private const string SLICE_BY_PLAYER_URI = "api/ScheduleSlices/GetByPlayerId";
        private const string SLICE_BY_PROFILE_URI = "api/ScheduleSlices/GetByProfileId";

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Configures the passed client itself rather than a copy, so the base address and the JSON
        /// Accept header apply to every request this service sends.
        /// </summary>
        public SolrovanRestApiService(HttpClient client, ApiServiceConfig config)
        {
            client.BaseAddress = new System.Uri(config.SolrovanRestApiServiceOptions.BaseAddress);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            _httpClient = client;
        }

        public async Task<PhonogramDto> CreatePhonogramWithContent(CreatePhonogramWithContentRequest request_model)
        {
            // The file name and category travel in the query string because the body is the raw
            // file stream, not a multipart form.
            var param = new Dictionary<string, string>()
            {
                ["file_name"] = request_model.FormFile.FileName,
                ["category_id"] = request_model.CategoryId.ToString()
            };

            // AddQueryString URL-encodes the values, so a file named "a b.mp3" in category 5 gives
            // "api/Phonograms?file_name=a%20b.mp3&category_id=5".
            var uri = QueryHelpers.AddQueryString(PHS_URI, param);

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StreamContent(request_model.FormFile.OpenReadStream()) };

            // Must run after the request is built, because it adds the session header to that
            // request. It may first send a separate sign-in call, whose failure throws before the
            // upload is sent.
            await Authorize(request_model.AuthRequest, request);

            var response = await GetHttpResponseMessage(request);

            string response_content = await response.Content.ReadAsStringAsync();

            // The remote reply describing the created phonogram is returned as is.
            return JsonConvert.DeserializeObject<PhonogramDto>(response_content);
        }

        public async Task<PhonogramDto> CreatePhonogramWithoutContent(CreatePhonogramWithoutContentRequest request_model)
        {
            var param = new Dictionary<string, string>()
            {
                ["category_id"] = request_model.CategoryId.ToString()
            };

            var uri = QueryHelpers.AddQueryString(PH_URI, param);

            // Only the name and planned runtime of the phonogram are sent; other fields of
            // request_model.Phonogram are not sent.
            var broadcast = new
            {
                name = request_model.Phonogram.Name,
                runtime_planned = request_model.Phonogram.RuntimePlanned
            };

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = ContentHelper.GetStringContent(broadcast) };

            await Authorize(request_model.AuthRequest, request);

            var response = await GetHttpResponseMessage(request);

            string response_content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<PhonogramDto>(response_content);
        }

        public async Task<FileStreamWithLengthResult> DownloadContent(DownloadContentRequest request_model)
        {
            // The phonogram id is a path segment, for example "api/Download/42".
            var uri = $"{DOWNLOAD_URI}/{request_model.Id}";

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

            // An absent or unparsable Range header requests the whole file.
            if (RangeHeaderValue.TryParse(request_model.Range, out var range))
            {
                // A value such as "bytes=0-1023" parses into a single range that is forwarded to
                // the remote service unchanged.
                request.Headers.Range = range;
            }
            else
            {
                request.Headers.Range = null;
            }

            await Authorize(request_model.AuthRequest, request);

            // The response is not disposed here, because its content stream is handed to the
            // result and read later while the file is written out.
            var response = await GetHttpResponseMessage(request);

            var fileExtensionContentTypeProvider = new FileExtensionContentTypeProvider();

            // The type is chosen from the extension of FileName, for example "track.mp3" gives
            // "audio/mpeg", while the download name shown to the client comes from Name.
            fileExtensionContentTypeProvider.TryGetContentType(request_model.FileName, out string content_type);
            // TryGetContentType leaves the value null for unknown extensions.
            content_type ??= "application/octet-stream";

            // Length and ContentRange are copied from the remote response so partial-content
            // replies keep the upstream range.
            return new FileStreamWithLengthResult(await response.Content.ReadAsStreamAsync(), content_type, length: response.Content.Headers.ContentLength, contentRange: response.Content.Headers.ContentRange)
            {
                FileDownloadName = request_model.Name,
                EnableRangeProcessing = true
            };
        }

        /// <summary>
        /// A PUT to the existing phonogram's path replaces its content with the uploaded stream,
        /// and only the file name goes in the query string.
        /// </summary>
        public async Task<PhonogramDto> UploadContent(UploadContentRequest request_model)
        {
            var param = new Dictionary<string, string>()
            {
                ["file_name"] = request_model.FormFile.FileName
            };

            var uri = QueryHelpers.AddQueryString($"{PH_URI}/{request_model.Id}", param);

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, uri) { Content = new StreamContent(request_model.FormFile.OpenReadStream()) };

            await Authorize(request_model.AuthRequest, request);

            var response = await GetHttpResponseMessage(request);

            string response_content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<PhonogramDto>(response_content);
        }

        public async Task<bool> PhCategoryAction(PhCategoryActionRequest request_model)
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, PH_CATEGORY_ACTIONS) { Content = ContentHelper.GetStringContent(request_model.PhCategoryAction) };

            await Authorize(request_model.AuthRequest, request);

            // The response is disposed here because only its status is needed.
            using var response = await GetHttpResponseMessage(request);

            // Only success is reported; any failure status has already thrown inside
            // GetHttpResponseMessage.
            return response.IsSuccessStatusCode;
        }

        public async Task<IEnumerable<RemotePlayerBlockInfo>> GetScheduleSliceByPlayerAsync(ScheduleSliceByPlayerRequest request_model)
        {
            // The player id is a path segment, and the date travels in a header, not in the query.
            var uri = $"{SLICE_BY_PLAYER_URI}/{request_model.Id}";

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

            // The custom format writes a four-digit year, then month and day, separated by dashes.
            request.Headers.Add(MEDIA_PLAN_DATE_HEADER, $"{request_model.Date:yyyy-MM-dd}");

            await Authorize(request_model.AuthRequest, request);

            var response = await GetHttpResponseMessage(request);

            string response_content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<IEnumerable<RemotePlayerBlockInfo>>(response_content);
        }

        public async Task<IEnumerable<RemotePlayerBlockInfo>> GetScheduleSliceByPlayerProfileAsync(ScheduleSliceByPlayerProfileRequest request_model)
        {
            // Same as the player lookup, but it is keyed by profile id and also sends the schedule
            // id.
            var uri = $"{SLICE_BY_PROFILE_URI}/{request_model.Id}";

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);

            request.Headers.Add(MEDIA_PLAN_DATE_HEADER, $"{request_model.Date:yyyy-MM-dd}");
            request.Headers.Add(SCHEDULE_ID_HEADER, $"{request_model.ScheduleId}");

            await Authorize(request_model.AuthRequest, request);

            var response = await GetHttpResponseMessage(request);

            string response_content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<IEnumerable<RemotePlayerBlockInfo>>(response_content);
        }

        /// <summary>
        /// This call is sent without a session header.
        /// </summary>
        public async Task<LicenseKey> GetLicenseKey()
        {
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, LICENSE_KEY_URI);

            // Remote errors are mapped in the same way as in the authorized calls.
            var response = await GetHttpResponseMessage(request);

            string response_content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<LicenseKey>(response_content);
        }

        private async Task Authorize(AuthRequest auth_request_model, HttpRequestMessage basic_request)
        {
            // Sign-in happens only when the caller reports it is not authorized, and the
            // AuthRequest itself is posted as the credentials body.
            if (!auth_request_model.Authorized)
            {
                using HttpRequestMessage auth_request = new HttpRequestMessage(HttpMethod.Post, AUTH_URI) { Content = ContentHelper.GetStringContent(auth_request_model) };

                // A failed sign-in raises the usual mapped exceptions, so the main request is
                // never sent.
                var response = await GetHttpResponseMessage(auth_request);

                string response_content = await response.Content.ReadAsStringAsync();

                var auth_response_model = JsonConvert.DeserializeObject<AuthResponse>(response_content);
                // The session is written back onto the caller's AuthRequest, so later calls
                // sharing that object can reuse it.
                auth_request_model.SessionId = GetSessionId(auth_response_model);
            }

            // When the caller was already authorized, the stored SessionId is reused without a new
            // sign-in; a null SessionId adds the header with a null value.
            basic_request.Headers.Add(SESSION_ID_HEADER, auth_request_model.SessionId?.Value);
        }

        private async Task<HttpResponseMessage> GetHttpResponseMessage(HttpRequestMessage request)
        {
            // Central error mapping: every public call passes through here, so this is the one
            // place that decides which remote statuses reach callers and how.
            HttpResponseMessage response;

            try
            {
                // ResponseHeadersRead returns once headers arrive, so DownloadContent can stream
                // the body instead of buffering the whole file.
                response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (HttpRequestException)
            {
                // Connection failures surface as 503 with the service-unavailable message.
                throw new PublicBusinessException(HttpStatusCode.ServiceUnavailable, SOLROVAN_API_SERVICE_IS_NOT_AVAILABLE);
            }
            catch (TaskCanceledException)
            {
                // HttpClient also reports its timeout as TaskCanceledException, so timeouts are
                // reported as unavailable too.
                throw new PublicBusinessException(HttpStatusCode.ServiceUnavailable, SOLROVAN_API_SERVICE_IS_NOT_AVAILABLE);
            }

            if (response.IsSuccessStatusCode)
            {
                // Any 2xx status is returned undisposed, and the caller is responsible for reading
                // and disposing it.
                return response;
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                response.Dispose();
                // A remote 500 is reported to our callers as 503, with a generic internal-error
                // message and not the remote body.
                throw new BusinessException(HttpStatusCode.ServiceUnavailable, SOLROVAN_API_SERVICE_INTERNAL_ERROR);
            }
            else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                response.Dispose();
                // A 416 passes through with its own status and the remote reason phrase, so a
                // client asking for a bad range sees the real cause.
                throw new PublicBusinessException(response.StatusCode, response.ReasonPhrase);
            }

            // Every other status is expected to carry a problem-details JSON body with a numeric
            // status and a title.
            ProblemDetails problemDetail;

            try
            {
                string response_content = await response.Content.ReadAsStringAsync();

                problemDetail = JsonConvert.DeserializeObject<ProblemDetails>(response_content);

                // A body lacking Status or Title cannot be mapped, so it is forced into the catch
                // below and reported as a failure to read ProblemDetails.
                if (problemDetail is null || problemDetail.Status is null || problemDetail.Title is null)
                    throw new ArgumentNullException();
            }
            catch
            {
                // The bare catch also covers unreadable bodies and invalid JSON, so any body that
                // cannot be mapped ends as this one 503.
                throw new BusinessException(HttpStatusCode.ServiceUnavailable, SOLROVAN_API_SERVICE_FAIL_GET_PROBLEM_DETAILS);
            }

            // 406 from the remote becomes a BusinessException, unlike other statuses, which are
            // passed on as PublicBusinessException.
            if (problemDetail.Status == (int)HttpStatusCode.NotAcceptable)
            {
                // For example, a body with status 406 and title "Bad format" becomes NotAcceptable
                // with the message "SolrovanAPIService: Bad format".
                throw new BusinessException(HttpStatusCode.NotAcceptable, $"{SOLROVAN_API_SERVICE}: {problemDetail.Title}");
            }

            // Status codes that are not defined HttpStatusCode values fall back to 400.
            throw new PublicBusinessException(EnumHelper.ParseEnum<HttpStatusCode>(problemDetail.Status.Value, HttpStatusCode.BadRequest),
                problemDetail.Title);
        }

        private static SessionId GetSessionId(AuthResponse auth_response_model)
        {
            // The value comes from the sign-in reply body and not from a response cookie.
            var session_id = auth_response_model.SessionId;

            if (string.IsNullOrEmpty(session_id))
            {
                // A missing session id yields null, which Authorize then sends as a header with no
                // value.
                return null;
            }

            // The value is expected to look like "name=value; expires=date", which splits on '='
            // and ';' into exactly four parts: index 1 is the session value and index 3 the
            // expiry. Any other shape yields null.
            var session_id_array = session_id.Split(new char[] { '=', ';' }, System.StringSplitOptions.RemoveEmptyEntries);

            // Any extra attribute breaks the shape; for example, an added "; path=/" makes six
            // parts and yields null.
            if (session_id_array.Length != 4)
            {
                return null;
            }

            // The expiry text is parsed with the current culture, so an expiry it cannot read
            // drops the whole session even when the value part is present.
            if (System.DateTime.TryParse(session_id_array[3], out var expires))
            {
                return new SessionId() { Expires = expires, Value = session_id_array[1] };
            }

            return null;
        }
    }
}
