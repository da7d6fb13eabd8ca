using MediaIntegration.Application.DtoModels.ApiAdministration;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Services
{
    /// <summary>
    /// Менеджер аутентификации
    /// </summary>
    public interface IAuthenticationManager
    {
        /// <summary>
        /// Получить краткую информацию о ключе пользователя API по ключу api_key
        /// </summary>
        Task<ApiUserKeyInfoDto> GetApiUserKeyInfoAsync(string integration_api_key);

        /// <summary>
        /// Получить API пользователя по идентификатору
        /// </summary>
        Task<ApiUserDto> GetApiUserAsync(int api_user_id);
    }
}
