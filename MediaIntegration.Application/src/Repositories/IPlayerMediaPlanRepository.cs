using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Domain.ApiModels.Common;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Spot = MediaIntegration.Domain.ApiModels.Spot;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Репозиторий рекламных планов проигрывателей
    /// </summary>
    public interface IPlayerMediaPlanRepository : IMediaPlanRepository
    {
        /// <summary>
        /// Добавление эфиров
        /// </summary>
        Task<GroupUpdateResult<Spot>> AddMediaPlanSpotsAsync(
            int api_client_id,
            int schedule_id,
            int media_plan_id,
            List<Spot> spots);

        /// <summary>
        /// Получение сущности рекламного плана проигрывателей по идентификатору
        /// </summary>
        Task<MediaPlanToPlayerAndProfilesDto> GetMediaPlanToPlayerAndProfilesDtoAsync(
            int api_client_id,
            int mediaplan_id,
            SqlConnection ext_connection = null,
            DbTransaction ext_transaction = null);

        /// <summary>
        /// Обновление сущности рекламного плана проигрывателей
        /// </summary>
        Task<MediaPlanToPlayerAndProfilesDto> UpdateMediaPlanToPlayerAndProfilesDtoAsync(
            int api_client_id,
            MediaPlanToPlayerAndProfilesDto new_state);

        /// <summary>
        /// Получение рекламного плана проигрывателей по идентификатору
        /// </summary>
        Task<PlayerMediaPlanFullInfoDto> GetMediaPlanFullAsync(
            int api_client_id,
            int mediaplan_id,
            DateTime? start_time,
            DateTime? end_time);

        /// <summary>
        /// Создание рекламного плана проигрывателей
        /// </summary>
        Task<PlayerMediaPlanFullResultDto> CreateMediaPlanFullAsync(
            int api_client_id,
            PlayerMediaPlanFullInfoDto media_plan_full_dto,
            int? interval,
            bool check_unique_name);

        /// <summary>
        /// Обновление рекламного плана проигрывателей
        /// </summary>
        Task<PlayerMediaPlanFullResultDto> UpdateMediaPlanFullAsync(
            int api_client_id,
            PlayerMediaPlanFullDto media_plan_dto,
            int? interval,
            bool check_unique_name,
            DateTime? start_time,
            DateTime? end_time);
    }
}
