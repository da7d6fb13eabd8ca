/*
 * Maps the three supported API versions (1.0, 1.1 and 1.1-mb) to their OpenAPI header info and to
 * the user types allowed to call them. IsSupported is an extension on ApiVersion keyed by
 * ApiUserType, and OpenApiInfo is what the Swagger setup calls once per version description.
 */
using System;
using System.Collections.Generic;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi.Models;

namespace MediaIntegration.API.Controllers
{
    public static class ApiVersions
    {
        /// <summary>
        /// Version values are rebuilt on each read, so the comparisons in IsSupported rely on
        /// ApiVersion value equality, not reference identity.
        /// </summary>
        private static ApiVersion Version_1_0 => new ApiVersion(1, 0);

        public const string v1_0 = "1.0";

        private static ApiVersion Version_1_1 => new ApiVersion(1, 1);

        public const string v1_1 = "1.1";

        private static ApiVersion Version_1_1_MediaBox => new ApiVersion(1, 1, "mb");

        public const string v1_1_mb = "1.1-mb";

        /// <summary>
        /// Expression-bodied, so a fresh dictionary and fresh OpenApiInfo objects are created on
        /// every access; this keeps the deprecation suffix added in OpenApiInfo from piling up
        /// across calls.
        /// </summary>
        private static Dictionary<ApiVersion, OpenApiInfo> OpenApiInfoDictionary => new Dictionary<ApiVersion, OpenApiInfo>
        {
            [Version_1_0] = new OpenApiInfo
                {Version = v1_0, Title = "Media Integration", Description = "Media Integration API."},

            [Version_1_1] = new OpenApiInfo
                {Version = v1_1, Title = "Media Integration", Description = "Media Integration API."},

            [Version_1_1_MediaBox] = new OpenApiInfo
                {Version = v1_1_mb, Title = "MediaBox Integration", Description = "MediaBox Integration API."}
        };



        /// <summary>
        /// Throws for a null version or an unlisted user type; None never matches any
        /// version.
        /// </summary>
        public static bool IsSupported(this ApiVersion version, ApiUserType user_type)
        {
            if (version == null) throw new ArgumentNullException(nameof(version));

            return user_type switch
            {
                ApiUserType.None => false,
                ApiUserType.MelveNor => version == Version_1_0 || version == Version_1_1,
                ApiUserType.JalvoLin => version == Version_1_0 || version == Version_1_1,
                ApiUserType.MediaBox => version == Version_1_1_MediaBox,
                _ => throw new ArgumentOutOfRangeException(nameof(user_type), user_type, null)
            };
        }

        public static OpenApiInfo OpenApiInfo(ApiVersionDescription description)
        {
            // A version that is not one of the three keys, such as a 2.0 controller group, throws
            // KeyNotFoundException.
            var result = OpenApiInfoDictionary[description.ApiVersion];
            if (description.IsDeprecated)
            {
                result.Description += " This API version has been deprecated.";
            }

            return result;
        }

    }
}
