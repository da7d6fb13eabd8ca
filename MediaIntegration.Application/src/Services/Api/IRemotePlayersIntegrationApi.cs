using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaPlanToPlayerAndProfiles = MediaIntegration.Domain.ApiModels.RemotePlayers.MediaPlanToPlayerAndProfiles;
using PlayerMediaPlanFull = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerMediaPlanFull;
using PlayerMediaPlanFullInfo = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerMediaPlanFullInfo;
using Spot = MediaIntegration.Domain.ApiModels.Spot;
using GroupUpdateResult = MediaIntegration.Domain.ApiModels.Common.GroupUpdateResult<MediaIntegration.Domain.ApiModels.Spot>;
using Player = MediaIntegration.Domain.ApiModels.RemotePlayers.Player;
using PlayerGroupParams = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerGroupParams;

namespace MediaIntegration.Application.Services.Api
{
    /// <summary>
    /// Интерфейс, обеспечивающий функционал внешнего API Solrovan для 2D-интеграций
    /// удалённых проигрывателей
    /// </summary>
    public interface IRemotePlayersIntegrationApi
    {
        /// <summary>
        /// Удалить максимальное количество эфиров за заданное время в планах для 
        /// определенной фонограммы
        /// </summary>
        Task<BusinessActionResult<MediaIntegration.Domain.ApiModels.Common.GroupUpdateResult<int>>> RemoveRelativeMediaItemSpotsAsync
            (int api_client_id, int ph_id, List<int> mediaplan_ids, DateTime? start_time);

        /// <summary>
        /// Получить информацию о статусе ротации фонограмм
        /// </summary>
        Task<BusinessActionResult<IEnumerable<MediaItemMpStat>>> GetMediaItemsMpStatAsync(
            int api_client_id, IEnumerable<int> media_item_ids);

        /// <summary>
        /// Получить срез плана проигрывания
        /// </summary>
        Task<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>> GetScheduleSliceByPlayerAsync(
            int api_client_id, int player_id, DateTime date);

        /// <summary>
        /// Получить информацию о блоках дня, привязанных к профилю проигрывателей
        /// </summary>
        Task<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>> GetScheduleSliceByPlayerProfileAsync(
            int api_client_id, int profile_id, int schedule_id, DateTime date);

        /// <summary>
        /// Получить информацию о фонограммах, проиграных проигрывателем
        /// </summary>
        Task<BusinessActionResult<IEnumerable<PlayerPlayHistoryItem>>> GetPlayHistoryByPlayerAsync(
            int api_client_id, int player_id, DateTime start_date, DateTime end_date);

        /// <summary>
        /// Получить информацию о проигрывателях
        /// </summary>
        Task<BusinessActionResult<PagingResult<PlayerInfo>>> GetPlayersAsync(
            int api_client_id, PlayerFilterParams filter_params);

        /// <summary>
        /// Получить информацию о проигрывателе
        /// </summary>
        Task<BusinessActionResult<PlayerInfo>> GetPlayerAsync(
            int api_client_id, int player_id);

        /// <summary>
        /// Обновить проигрыватель
        /// </summary>
        Task<BusinessActionResult<PlayerInfo>> UpdatePlayerAsync(
            int api_client_id, Player player);

        /// <summary>
        /// Открепление проигрывателя(ей) от группы
        /// </summary>
        Task<BusinessActionResult<MediaIntegration.Domain.ApiModels.Common.GroupUpdateResult<int>>> UnboundPlayersAsync(int api_client_id, List<int> player_ids);

        /// <summary>
        /// Обновить параметры группы проигрывателей
        /// </summary>
        Task<BusinessActionResult<MediaIntegration.Domain.ApiModels.Common.GroupUpdateResult<int>>> UpdatePlayersGroupParamsAsync(
            int api_client_id, List<int> player_ids, PlayerGroupParams group_params);

        /// <summary>
        /// Получение информации о профилях проигрывателей
        /// </summary>
        Task<BusinessActionResult<PagingResult<PlayerProfile>>> GetPlayerProfilesAsync(
            int api_client_id,
            PlayerProfileFilterParams filter_params);

        /// <summary>
        /// Получение профиля проигрывателей по идентификатору
        /// </summary>
        Task<BusinessActionResult<PlayerProfile>> GetPlayerProfileAsync(int api_client_id, int player_profile_id);

        /// <summary>
        /// Создание профиля проигрывателей
        /// </summary>
        Task<BusinessActionResult<PlayerProfile>> CreatePlayerProfileAsync(
            int api_client_id,
            BasePlayerProfile player_profile,
            bool check_unique_name);

        /// <summary>
        /// Обновление профиля проигрывателей
        /// </summary>
        Task<BusinessActionResult<PlayerProfile>> UpdatePlayerProfileAsync(
            int api_client_id,
            PlayerProfile player_profile,
            bool check_unique_name);

        /// <summary>
        /// Удаление профиля проигрывателей
        /// </summary>
        Task<BusinessActionResult> DeletePlayerProfileAsync(int api_client_id, int id);

        /// <summary>
        /// Добавление эфиров
        /// </summary>
        Task<BusinessActionResult<GroupUpdateResult>> AddMediaPlanSpotsAsync(
            int api_client_id,
            int media_plan_id,
            List<Spot> spots);

        /// <summary>
        /// Получение рекламного плана проигрывателей по вторичным ключам
        /// </summary>
        Task<BusinessActionResult<MediaPlanToPlayerAndProfiles>> ReadMediaPlanToPlayerAndProfilesAsync(
            int api_client_id,
            int id);

        /// <summary>
        /// Обновление рекламного плана проигрывателей
        /// </summary>
        Task<BusinessActionResult<MediaPlanToPlayerAndProfiles>> UpdateMediaPlanToPlayerAndProfilesAsync(
            int api_client_id,
            MediaPlanToPlayerAndProfiles media_plan_to_player_and_profiles);

        /// <summary>
        /// Получение рекламного плана проигрывателей
        /// </summary>
        Task<BusinessActionResult<PlayerMediaPlanFullInfo>> ReadPlayerMediaPlanFullAsync(
            int api_client_id,
            int id,
            DateTime? start_time,
            DateTime? end_time);

        /// <summary>
        /// Создание рекламного плана проигрывателей
        /// </summary>
        Task<BusinessActionResult<PlayerMediaPlanFullResult>> CreatePlayerMediaPlanFullAsync(
            int api_client_id,
            PlayerMediaPlanFullInfo player_media_plan_full,
            int? interval);

        /// <summary>
        /// Обновление рекламного плана проигрывателей
        /// </summary>
        Task<BusinessActionResult<PlayerMediaPlanFullResult>> UpdatePlayerMediaPlanFullAsync(
            int api_client_id,
            PlayerMediaPlanFull player_media_plan_full,
            int? interval,
            DateTime? start_time,
            DateTime? end_time);
    }
}
