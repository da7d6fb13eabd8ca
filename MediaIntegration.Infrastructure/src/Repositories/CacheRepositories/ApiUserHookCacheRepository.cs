/*
 * Manages an API user's hooks through the expanded user cache. Each write first resolves the user
 * by id and throws PublicBusinessException if none is found. It then hands the resolved user
 * object and the hook model to the matching cache method. The read path differs: an unknown user
 * gives null instead of an exception.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class ApiUserHookCacheRepository : IApiUserHookRepository
    {
        private readonly ApiUserExpandedCache _apiUserCache;
        
        public ApiUserHookCacheRepository(ApiUserExpandedCache apiUserCache)
        {
            _apiUserCache = apiUserCache;
        }
        
        public async Task<ApiUserHookDto> CreateAsync(int api_client_id, ApiUserHookDto model)
        {
            var api_user = await _apiUserCache.GetAsync(api_client_id);
            if (api_user is null)
            {
                throw new PublicBusinessException($"Api User with api_client_id {api_client_id} was not found");
            }

            return await _apiUserCache.CreateHookAsync(api_user, model);
        }
        
        /// <summary>
        /// An unknown user returns null, not an empty list, so callers must tell "no user" apart
        /// from "user with no hooks".
        /// </summary>
        public async Task<IList<ApiUserHookDto>> ReadAllUserApiHooksAsync(int api_user_id)
        {
            var api_user = await _apiUserCache.GetAsync(api_user_id);
            
            return api_user?.ApiUserHooks;
        }

        /// <summary>
        /// The user lookup only decides whether to throw; the bool result comes unchanged from the
        /// cache's UpdateHookAsync.
        /// </summary>
        public async Task<bool> UpdateAsync(int api_client_id, ApiUserHookDto model)
        {
            var api_user = await _apiUserCache.GetAsync(api_client_id);
            if (api_user is null)
            {
                throw new PublicBusinessException($"Api User with api_client_id {api_client_id} was not found");
            }

            return await _apiUserCache.UpdateHookAsync(api_user, model);
        }

        public async Task<bool> DeleteAsync(int api_client_id, ApiUserHookDto model)
        {
            var api_user = await _apiUserCache.GetAsync(api_client_id);
            if (api_user is null)
            {
                throw new PublicBusinessException($"Api User with api_client_id {api_client_id} was not found");
            }

            return await _apiUserCache.DeleteHookAsync(api_user, model);
        }

        /// <summary>
        /// Unlike the other writes this returns no value, so the only visible outcome is whether an
        /// exception is thrown.
        /// </summary>
        public async Task DeleteAllHooksAsync(int api_client_id)
        {
            var api_user = await _apiUserCache.GetAsync(api_client_id);
            if (api_user is null)
            {
                throw new PublicBusinessException($"Api User with api_client_id {api_client_id} was not found");
            }

            await _apiUserCache.DeleteAllHooksAsync(api_user);
        }
    }
}
