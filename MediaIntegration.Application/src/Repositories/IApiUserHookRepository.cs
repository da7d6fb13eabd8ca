/*
 * Stores hooks for each API client. Create returns the saved hook, while update and delete report
 * success as a bool. DeleteAllHooksAsync is keyed by an api_user_id instead of an api_client_id.
 */
using MediaIntegration.Application.DtoModels.ApiAdministration;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace MediaIntegration.Application.Repositories
{
    public interface IApiUserHookRepository
    {
        Task<ApiUserHookDto> CreateAsync(int api_client_id, ApiUserHookDto model);

        Task<IList<ApiUserHookDto>> ReadAllUserApiHooksAsync(int api_client_id);

        Task<bool> UpdateAsync(int api_client_id, ApiUserHookDto model);

        Task<bool> DeleteAsync(int api_client_id, ApiUserHookDto model);

        Task DeleteAllHooksAsync(int api_user_id);
    }
}
