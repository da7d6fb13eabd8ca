using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Domain.ApiModels.Common;
using System.Collections.Generic;
using System.Threading.Tasks;
using Player = MediaIntegration.Domain.ApiModels.RemotePlayers.Player;
using PlayerGroupParams = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerGroupParams;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Репозиторий элементов удалённых проигрывателей бэкенда Solrovan Rest Api
    /// </summary>
    public interface IPlayerRepository
    {
        /// <summary>
        /// Получение всех проигрывателей из хранилища
        /// </summary>
        Task<IEnumerable<PlayerDto>> GetAllPlayersAsync(int api_client_id);

        /// <summary>
        /// Получение проигрывателя по идентификатору из хранилища
        /// </summary>
        Task<PlayerDto> GetPlayerAsync(int api_client_id, int player_id);

        /// <summary>
        /// Обновление проигрывателя
        /// </summary>
        Task<PlayerDto> UpdatePlayerAsync(int api_client_id, PlayerDto player_dto);

        /// <summary>
        /// Отменяет привязку проигрывателей
        /// </summary>
        Task<GroupUpdateResult<int>> UnboundPlayersAsync(int api_client_id, List<int> player_ids);

        /// <summary>
        /// Обновление параметров групп проигрывателей
        /// </summary>
        Task<GroupUpdateResult<int>> UpdatePlayersGroupParamsAsync(
            int api_client_id,
            List<int> player_ids,
            PlayerGroupParams group_params);
    }
}
