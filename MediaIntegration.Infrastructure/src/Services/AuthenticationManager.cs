/*
 * Thin pass-through to IApiUserRepository for lookups by API key and by user id. Each method
 * returns the repository's task without awaiting it, so null results and exceptions reach the
 * caller unchanged.
 */
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;

namespace MediaIntegration.Infrastructure.Services
{
    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly IApiUserRepository _apiUserRepository;

        public AuthenticationManager(IApiUserRepository api_user_repository)
        {
            _apiUserRepository = api_user_repository;
        }

        public Task<ApiUserKeyInfoDto> GetApiUserKeyInfoAsync(string integration_api_key)
        {
            return _apiUserRepository.GetApiUserKeyInfoAsync(integration_api_key);
        }

        public Task<ApiUserDto> GetApiUserAsync(int api_user_id)
        {
            return _apiUserRepository.GetApiUserAsync(api_user_id);
        }
    }
}
