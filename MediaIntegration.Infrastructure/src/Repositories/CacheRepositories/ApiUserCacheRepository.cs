/*
 * Answers API user reads by passing each call to one of two injected caches and returning that
 * cache's result unchanged. Lookups by integration API key go to the key-info cache. Lookups by
 * numeric user id, and the full user list from ForceGetAllAsync, go to the expanded user cache. No
 * null checks or conversions are done here, so callers see exactly what the caches return.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class ApiUserCacheRepository : IApiUserRepository
    {
        private readonly ApiUserKeyInfoCache _apiUserKeyInfoCache;
        private readonly ApiUserExpandedCache _apiUserCache;
        
        public ApiUserCacheRepository(ApiUserKeyInfoCache api_user_key_info_cache, ApiUserExpandedCache api_user_cache)
        {
            _apiUserKeyInfoCache = api_user_key_info_cache;
            _apiUserCache = api_user_cache;
        }
        
        public async Task<ApiUserKeyInfoDto> GetApiUserKeyInfoAsync(string integration_api_key)
        {
            return await _apiUserKeyInfoCache.GetAsync(integration_api_key);
        }

        public async Task<ApiUserDto> GetApiUserAsync(int api_user_id)
        {
            return await _apiUserCache.GetAsync(api_user_id);
        }

        public async Task<List<ApiUserDto>> ForceGetAllAsync()
        {
            return await _apiUserCache.ForceGetAllAsync();
        }
    }
}
