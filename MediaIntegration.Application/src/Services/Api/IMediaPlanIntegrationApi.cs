using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PlayerMediaPlanFull = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerMediaPlanFull;
using PlayerMediaPlanFullInfo = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerMediaPlanFullInfo;
using Enums = MediaIntegration.Domain.ApiModels.Enums;
using PlayerMediaPlanFullResult = MediaIntegration.Domain.ApiModels.RemotePlayers.PlayerMediaPlanFullResult;

namespace MediaIntegration.Application.Services.Api
{
    /// <summary>
    /// Интерфейс, обеспечивающий функционал внешнего API Solrovan для 2D-интеграций
    /// сеток вещания
    /// </summary>
    public interface IMediaPlanIntegrationApi
    {
        /// <summary>
        /// Создать рекламный план
        /// </summary>
        Task<BusinessActionResult<MediaPlanInfo>> CreateMediaPlanAsync(
            int api_client_id,
            MediaPlanInfo media_plan,
            int? interval);

        /// <summary>
        /// Чтение рекламных планов
        /// </summary>
        Task<BusinessActionResult<IEnumerable<MediaPlanInfo>>> ReadMediaPlansAsync(int api_client_id);

        /// <summary>
        /// Чтение рекламного плана
        /// </summary>
        Task<BusinessActionResult<MediaPlanInfo>> ReadMediaPlanAsync(int api_client_id, int id);

        /// <summary>
        /// Обновление рекламного плана
        /// </summary>
        Task<BusinessActionResult<MediaPlanInfo>> UpdateMediaPlanAsync(int api_client_id, MediaPlan media_plan);

        /// <summary>
        /// Удаление рекламного плана
        /// </summary>
        Task<BusinessActionResult> DeleteMediaPlanAsync(int api_client_id, int id);

        /// <summary>
        /// Изменение статуса рекламного плана
        /// </summary>
        Task<BusinessActionResult<MediaPlanInfo>> ChangeMediaPlanStatusAsync(int api_client_id, int media_plan_id, Enums.MediaPlanStatus status, int? interval);

        /// <summary>
        /// Чтение эфиров
        /// </summary>
        Task<BusinessActionResult<IEnumerable<Spot>>> ReadMediaPlanSpotsAsync(
            int api_client_id,
            int media_plan_id,
            DateTime? start_time,
            DateTime? end_time);

        /// <summary>
        /// Обновление эфиров
        /// </summary>
        Task<BusinessActionResult<GroupUpdateResult<Spot>>> UpdateMediaPlanSpotsAsync(
            int api_client_id,
            int media_plan_id,
            List<Spot> spots,
            DateTime? start_time,
            DateTime? end_time);
    }
}
