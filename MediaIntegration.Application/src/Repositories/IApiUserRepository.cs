using MediaIntegration.Application.DtoModels.ApiAdministration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// The two Get methods and ForceGetAllAsync return different views of a user. ForceGetAllAsync
    /// fills only the fields used for refreshing the cache.
    /// </summary>
    public interface IApiUserRepository
    {
        /// <summary>
        /// По сгенерированому интеграционному клиенту ключу получить ID и прочие данные интеграционного клиента
        /// </summary>
        /// <param name="integration_api_key"></param>
        /// <returns>DTO api-клиента, с ключем идентификатора Network и прочих данных</returns>
        Task<ApiUserKeyInfoDto> GetApiUserKeyInfoAsync(string integration_api_key);
        /// <summary>
        /// Получить данные api_user по его идентификатору
        /// </summary>
        /// <param name="api_user_id"></param>
        /// <returns>DTO api_user</returns>
        Task<ApiUserDto> GetApiUserAsync(int api_user_id);
        /// <summary>
        /// Возвращает всех пользователей интеграционного API без кэширования
        /// </summary>
        /// <returns>Только используемые для обновления кэша данные: CovenanteeID, CovenanteeModifyTime</returns>
        Task<List<ApiUserDto>> ForceGetAllAsync();
    }
}
