/*
 * Declares the asynchronous media plan calls, each scoped by api_client_id and each answered by a
 * BusinessActionResult. That result carries a plan, a list of plans, spots or a group update
 * outcome, except for deletion, which carries nothing.
 */
using CommonUtils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Enums = MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.Services.Api
{
    /// <summary>
    /// The media plan calls of IMediaPlanIntegrationApi for the plans of remote players.
    /// </summary>
    public interface IPlayerMediaPlanIntegrationApi
    {
        Task<BusinessActionResult<MediaPlanInfo>> CreateMediaPlanAsync(int api_client_id, MediaPlanInfo media_plan, int? interval);

        Task<BusinessActionResult<IEnumerable<MediaPlanInfo>>> ReadMediaPlansAsync(int api_client_id);

        Task<BusinessActionResult<MediaPlanInfo>> ReadMediaPlanAsync(int api_client_id, int id);

        /// <summary>
        /// This call takes a MediaPlan, while creation takes a MediaPlanInfo; both answer with a
        /// MediaPlanInfo.
        /// </summary>
        Task<BusinessActionResult<MediaPlanInfo>> UpdateMediaPlanAsync(int api_client_id, MediaPlan media_plan);

        Task<BusinessActionResult> DeleteMediaPlanAsync(int api_client_id, int id);

        Task<BusinessActionResult<MediaPlanInfo>> ChangeMediaPlanStatusAsync(int api_client_id, int media_plan_id, Enums.MediaPlanStatus status, int? interval);

        Task<BusinessActionResult<IEnumerable<Spot>>> ReadMediaPlanSpotsAsync(int api_client_id, int media_plan_id, DateTime? start_time, DateTime? end_time);

        /// <summary>
        /// This call takes the same optional start_time and end_time as ReadMediaPlanSpotsAsync,
        /// and answers with a GroupUpdateResult of Spot rather than a plain list.
        /// </summary>
        Task<BusinessActionResult<GroupUpdateResult<Spot>>> UpdateMediaPlanSpotsAsync(int api_client_id, int media_plan_id, List<Spot> spots, DateTime? start_time, DateTime? end_time);
    }
}
