using MediaIntegration.Application.DtoModels.Rp;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Репозиторий профилей проигрывателей
    /// </summary>
    public interface IPlayerProfileRepository
    {
        /// <summary>
        /// Получение всех профилей проигрывателей из хранилища
        /// </summary>
        Task<IEnumerable<PlayerProfileDto>> GetPlayerProfilesAsync(int api_client_id);

        /// <summary>
        /// Получение профиля проигрывателя из хранилища по идентификатору
        /// </summary>
        Task<PlayerProfileDto> GetPlayerProfileAsync(int api_client_id, int id);

        /// <summary>
        /// Добавление нового профиля проигрывателей
        /// </summary>
        Task<PlayerProfileDto> CreatePlayerProfileAsync(
            int api_client_id,
            PlayerProfileDto profile_dto,
            bool check_unique_name);

        /// <summary>
        /// Обновление профиля проигрывателей
        /// </summary>
        Task<PlayerProfileDto> UpdatePlayerProfileAsync(
            int api_client_id,
            PlayerProfileDto profile_dto,
            bool check_unique_name);

        /// <summary>
        /// Удаление профиля проигрывателей
        /// </summary>
        Task<bool> DeletePlayerProfileAsync(int api_client_id, int id);
    }
}
