/*
 * Manages the media plans of one API client, covering create, read, update and delete, status
 * changes, and reading and updating a plan's spots.
 */
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;


namespace MediaIntegration.Application.Repositories
{
    public interface IMediaPlanRepository
    {
        /// <summary>
        /// interval is nullable, and check_unique_name turns the check for unique names on or off.
        /// </summary>
        Task<MediaPlanDto> CreateMediaPlanAsync(int api_client_id, MediaPlanDto media_plan, int? interval, bool check_unique_name);

        Task<IEnumerable<MediaPlanDto>> ReadMediaPlansAsync(int api_client_id);

        Task<MediaPlanDto> ReadMediaPlanAsync(int api_client_id, int id);

        Task<MediaPlanDto> UpdateMediaPlanAsync(int api_client_id, MediaPlanDto media_plan, bool check_unique_name);

        Task<bool> DeleteMediaPlanAsync(int api_client_id, int id);

        /// <summary>
        /// ext_connection and ext_transaction pass in a SqlConnection and DbTransaction owned by
        /// the caller; both are optional and default to null.
        /// </summary>
        Task<MediaPlanDto> ChangeMediaPlanStatusAsync(int api_client_id, int media_plan_id, MediaPlanStatus status,
            int? interval, SqlConnection ext_connection = null, DbTransaction ext_transaction = null);

        /// <summary>
        /// start_time and end_time are nullable, so either end of the time window can be left open.
        /// </summary>
        Task<IEnumerable<Spot>> ReadMediaPlanSpotsAsync(int api_client_id, int media_plan_id, DateTime? start_time, DateTime? end_time);

        /// <summary>
        /// Takes a schedule_id and a media_plan_id together with the spot list and an optional time
        /// window, and returns a GroupUpdateResult of Spot for the whole batch.
        /// </summary>
        Task<GroupUpdateResult<Spot>> UpdateMediaPlanSpotsAsync(int api_client_id, int schedule_id, int media_plan_id, List<Spot> spots, DateTime? start_time, DateTime? end_time);
    }
}
