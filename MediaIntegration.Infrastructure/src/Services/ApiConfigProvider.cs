/*
 * Loads an API user through IAuthenticationManager and returns that user's integration API config
 * wrapped in a BusinessActionResult. A missing user, Config or ApiConfig surfaces as a
 * PublicBusinessException naming the id, not as a null result.
 */
using System.Threading.Tasks;
using CommonUtils;
using MediaIntegration.Application.Services;
using MediaIntegration.Domain.ApiModels.Configs;

namespace MediaIntegration.Infrastructure.Services 
{
    public class ApiConfigProvider : IApiConfigProvider
    {
        private readonly IAuthenticationManager _authenticationManager;

        public ApiConfigProvider(IAuthenticationManager authentication_manager)
        {
            _authenticationManager = authentication_manager;
        }
        
        public async Task<BusinessActionResult<IntegrationApiConfig>> GetConfigAsync(int api_user_id)
        {
            var api_user = await _authenticationManager.GetApiUserAsync(api_user_id);

            if (api_user?.Config?.ApiConfig is null)
            {
                throw new CommonUtils.Exceptions
                    .PublicBusinessException($"Failed get Api User Configuration with id: {api_user_id}");
            }
            
            // The check above guarantees ApiConfig is non-null here, so callers never get an empty
            // config.
            return new BusinessActionResult<IntegrationApiConfig>(api_user.Config.ApiConfig);
        }
    }
}
