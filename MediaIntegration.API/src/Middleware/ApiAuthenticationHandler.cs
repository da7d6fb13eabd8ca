/*
 * Authenticates integration API requests: the integration_api_key header value is looked up
 * through the authentication manager, and the key's user type must be allowed to call the
 * requested API version. Requests without a version, or carrying the settings api_key header, get
 * NoResult instead of a failure. Missing or unknown keys, unsupported versions and thrown
 * exceptions all end in the same "unauthorized" failure. A successful lookup yields a ticket whose
 * claims carry the user's id, name and type.
 */
using System;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using MediaIntegration.API.Controllers;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MediaIntegration.API.Middleware
{
    public class ApiAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SETTINGS_API_HEADER = "api_key";
        public const string INTEGRATION_API_HEADER = "integration_api_key";

        private readonly IAuthenticationManager _authenticationManager;

        public ApiAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            ISystemClock clock,
            IAuthenticationManager authentication_manager)
            : base(options, logger, encoder, clock)
        {
            _authenticationManager = authentication_manager;
        }
        
        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            try
            {
                var version = Context.GetRequestedApiVersion();
                // A request with no API version is left to other schemes instead of being rejected
                // here.
                if (version==null)
                {
                    return AuthenticateResult.NoResult();
                }

                // /settings api do not affect by middleware
                if (Request.Headers.ContainsKey(SETTINGS_API_HEADER))
                {
                    return AuthenticateResult.NoResult();
                }

                // Checked only after the settings header, so a request carrying both headers is
                // not validated by this handler.
                if (!Request.Headers.ContainsKey(INTEGRATION_API_HEADER))
                {
                    return AuthenticateResult.Fail("unauthorized");
                }

                // Only the first value is used when the header is repeated.
                var integration_key = Request.Headers[INTEGRATION_API_HEADER][0];

                // A null result means the key is unknown and fails below.
                var api_user = await _authenticationManager.GetApiUserKeyInfoAsync(integration_key);

                if (api_user==null)
                {
                    return AuthenticateResult.Fail("unauthorized");
                }

                // A valid key is still rejected when its user type may not call the requested
                // version, e.g. a MediaBox key on 1.0.
                if (!version.IsSupported(api_user.Type))
                {
                    return AuthenticateResult.Fail("unauthorized");
                }

                var ticket = GetAuthenticationTicket(api_user);

                return AuthenticateResult.Success(ticket);
            }
            catch
            {
               // Any exception ends here as the same generic failure as a bad key. That includes
               // errors from the key lookup and the ArgumentOutOfRangeException IsSupported throws
               // for an unlisted user type.
               return AuthenticateResult.Fail("unauthorized");
            }
        }


        private AuthenticationTicket GetAuthenticationTicket(ApiUserKeyInfoDto api_user)
        {
            var identity = new ClaimsIdentity(Scheme.Name);
            // The NameIdentifier claim holds the user id that ClaimsPrincipalExtension.Id parses
            // back.
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, api_user.Id.ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, api_user.Name));
            // The role holds the enum name of the user type, such as MediaBox, so role checks must
            // compare against those names.
            identity.AddClaim(new Claim(ClaimTypes.Role, api_user.Type.ToString()));
            
            var principal = new ClaimsPrincipal(identity);
            
            // The ticket and the identity both use the scheme name, tying the principal to this
            // handler's scheme.
            var ticket = new AuthenticationTicket(principal, Scheme.Name);
            return ticket;
        }
    }
}
