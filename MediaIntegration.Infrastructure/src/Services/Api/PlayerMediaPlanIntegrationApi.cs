/*
 * Serves player media plans to API clients, running the same read, create, update, delete,
 * status-change and spot operations against IPlayerMediaPlanRepository. Results come back as
 * BusinessActionResult, and AutoMapper converts between MediaPlanDto and the API models. Read
 * calls skip authentication lookups entirely. Every write resolves the API user's permissions
 * through IAuthenticationManager, loads the stored plan where one must exist, and lets
 * ActionValidator decide from the plan status before anything is written. Create and update pull
 * the name-uniqueness flag from the MP settings and pass it to the repository.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using CommonUtils;
using MediaIntegration.Application;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;

#endregion

namespace MediaIntegration.Infrastructure.Services.Api
{
    public class PlayerMediaPlanIntegrationApi: IPlayerMediaPlanIntegrationApi
    {
        /// <summary>
        /// Maps API models to MediaPlanDto before writes and maps repository results back to
        /// MediaPlanInfo.
        /// </summary>
        readonly IMapper _mapper;

        /// <summary>
        /// Supplies the API user whose Config.ApiConfig.Permissions are checked before every write.
        /// </summary>
        readonly IAuthenticationManager _authenticationManager;

        /// <summary>
        /// Read fresh on each create and update to obtain the name-uniqueness flag.
        /// </summary>
        readonly IMpSettingsRepository _mpSettingsRepository;

        /// <summary>
        /// Holds an IPlayerMediaPlanRepository despite the field name; every plan and spot call in
        /// this class goes through it.
        /// </summary>
        readonly IPlayerMediaPlanRepository _mediaPlanRepository;

        /// <summary>
        /// Arguments are assigned without checks; a null dependency fails only when a method first
        /// uses it.
        /// </summary>
        public PlayerMediaPlanIntegrationApi(IMapper mapper, IAuthenticationManager authentication_manager,
            IMpSettingsRepository mp_settings_repository, IPlayerMediaPlanRepository player_media_plan_repository)
        {
            _mapper                 = mapper;
            _authenticationManager  = authentication_manager;
            _mpSettingsRepository   = mp_settings_repository;
            _mediaPlanRepository    = player_media_plan_repository;
        }

        /// <summary>
        /// Unguarded read: no user or permission lookup, just this client's plans mapped to
        /// MediaPlanInfo.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<MediaPlanInfo>>> ReadMediaPlansAsync(int api_client_id)
        {
            var media_plan_dtos = await _mediaPlanRepository.ReadMediaPlansAsync(api_client_id);

            return new BusinessActionResult<IEnumerable<MediaPlanInfo>>(_mapper.Map<IEnumerable<MediaPlanInfo>>(media_plan_dtos));
        }

        public async Task<BusinessActionResult<MediaPlanInfo>> ReadMediaPlanAsync(int api_client_id, int id)
        {
            var media_plan_dto = await _mediaPlanRepository.ReadMediaPlanAsync(api_client_id, id);

            // A missing plan is reported as an error result naming the id, rather than mapped to a
            // null payload.
            if (media_plan_dto == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"MediaPlan with id: {id} not found", true);
            }

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(media_plan_dto));
        }

        /// <summary>
        /// With no stored plan to inspect, the validator checks the status requested on the
        /// incoming MediaPlanInfo against the caller's permissions.
        /// </summary>
        public async Task<BusinessActionResult<MediaPlanInfo>> CreateMediaPlanAsync(int api_client_id, MediaPlanInfo media_plan, int? interval)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id);

            // A missing user, Config or ApiConfig all give the same "not found" result, which also
            // guarantees ApiConfig is non-null where Permissions is read.
            if (api_user_dto?.Config?.ApiConfig == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"Api User Configuration with id: {api_client_id} not found", true);
            }

            var action_result = ActionValidator.CheckCreateMediaPlanPermission(media_plan.Status, api_user_dto.Config.ApiConfig.Permissions);

            if (action_result.HasErrors)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, action_result.Error, true);
            }

            var media_plan_dto = _mapper.Map<MediaPlanDto>(media_plan);

            // The settings read happens after the permission check, so rejected calls never query
            // settings.
            var mp_settings = await _mpSettingsRepository.GetMpSettings();

            var check_unique = mp_settings.CheckUniqueMediaPlanName.Value;

            // The stored plan returned by the repository, not the request object, is mapped into
            // the response.
            var new_media_plan_dto = await _mediaPlanRepository.CreateMediaPlanAsync(api_client_id, media_plan_dto, interval, check_unique);

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(new_media_plan_dto));
        }

        /// <summary>
        /// The existing plan is loaded before anything is written, because the permission check
        /// uses its stored status rather than the status the caller sends.
        /// </summary>
        public async Task<BusinessActionResult<MediaPlanInfo>> UpdateMediaPlanAsync(int api_client_id, MediaPlan media_plan)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id);

            if (api_user_dto?.Config?.ApiConfig == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"Api User Configuration with id: {api_client_id} not found", true);
            }

            var media_plan_dto = await _mediaPlanRepository.ReadMediaPlanAsync(api_client_id, media_plan.Id);

            if (media_plan_dto == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"MediaPlan with id: {media_plan.Id} not found", true);
            }
            var action_result = ActionValidator.CheckUpdateDeleteMediaPlanPermission(media_plan_dto.Status, api_user_dto.Config.ApiConfig.Permissions);
            if (action_result.HasErrors)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, action_result.Error, true);
            }

            // The loaded DTO is discarded here and replaced by the mapped input, so the values
            // written are the caller's.
            media_plan_dto  = _mapper.Map<MediaPlanDto>(media_plan);

            var mp_settings = await _mpSettingsRepository.GetMpSettings();

            var check_unique = mp_settings.CheckUniqueMediaPlanName.Value;

            media_plan_dto = await _mediaPlanRepository.UpdateMediaPlanAsync(api_client_id, media_plan_dto, check_unique);

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(media_plan_dto));
        }

        /// <summary>
        /// Checks run in order: configured user, then an existing plan, then permission for its
        /// stored status; the first failure returns at once.
        /// </summary>
        public async Task<BusinessActionResult> DeleteMediaPlanAsync(int api_client_id, int id)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id);

            if (api_user_dto?.Config?.ApiConfig == null)
            {
                return new BusinessActionResult($"Api User Configuration with id: {api_client_id} not found", true);
            }

            var media_plan_dto = await _mediaPlanRepository.ReadMediaPlanAsync(api_client_id, id);

            if (media_plan_dto == null)
            {
                return new BusinessActionResult($"MediaPlan with id: {id} not found", true);
            }

            var action_result = ActionValidator.CheckUpdateDeleteMediaPlanPermission(media_plan_dto.Status, api_user_dto.Config.ApiConfig.Permissions);

            if (action_result.HasErrors)
            {
                return new BusinessActionResult(action_result.Error, true);
            }
            var result = await _mediaPlanRepository.DeleteMediaPlanAsync(api_client_id, id);

            // A false from the repository turns into a failure result whose second argument is
            // false, unlike the true passed by the rejections above.
            return result ? BusinessActionResult.SuccessResult : new BusinessActionResult("Failed to DeleteMediaPlanAsync", false);
        }

        /// <summary>
        /// Both the stored status and the requested status go to the validator, so the rule can
        /// depend on the transition, not only on the target.
        /// </summary>
        public async Task<BusinessActionResult<MediaPlanInfo>> ChangeMediaPlanStatusAsync(int api_client_id, int media_plan_id, MediaPlanStatus status, int? interval)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id);

            if (api_user_dto?.Config?.ApiConfig == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"Api User Configuration with id: {api_client_id} not found", true);
            }

            var media_plan_dto = await _mediaPlanRepository.ReadMediaPlanAsync(api_client_id, media_plan_id);

            if (media_plan_dto == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"MediaPlan with id: {media_plan_id} not found", true);
            }

            var action_result = ActionValidator.CheckChangeMediaPlanStatusPermissions(media_plan_dto.Status, status, api_user_dto.Config.ApiConfig.Permissions);

            if (action_result.HasErrors)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, action_result.Error, true);
            }

            // The repository's post-change plan replaces the loaded DTO and is mapped for the
            // response; interval may be null and is passed unchanged.
            media_plan_dto = await _mediaPlanRepository.ChangeMediaPlanStatusAsync(api_client_id, media_plan_id, status, interval);

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(media_plan_dto));
        }

        /// <summary>
        /// No authentication or permission lookup; the time bounds may be null and are forwarded as
        /// is, and the spots are wrapped without mapping.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<Spot>>> ReadMediaPlanSpotsAsync(int api_client_id, int media_plan_id, DateTime? start_time, DateTime? end_time)
        {
            var result = await _mediaPlanRepository.ReadMediaPlanSpotsAsync(api_client_id,media_plan_id, start_time, end_time);

            return new BusinessActionResult<IEnumerable<Spot>>(result);
        }

        public async Task<BusinessActionResult<GroupUpdateResult<Spot>>> UpdateMediaPlanSpotsAsync(int api_client_id, int media_plan_id, List<Spot> spots, DateTime? start_time, DateTime? end_time)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id);

            if (api_user_dto?.Config?.ApiConfig == null)
            {
                return new BusinessActionResult<GroupUpdateResult<Spot>>(null, $"Api User Configuration with id: {api_client_id} not found", true);
            }

            // The stored plan is needed both for its status in the permission check and for its
            // ScheduleId, which the request does not carry.
            var media_plan = await _mediaPlanRepository.ReadMediaPlanAsync(api_client_id, media_plan_id);

            if (media_plan == null)
            {
                return new BusinessActionResult<GroupUpdateResult<Spot>>(null, $"MediaPlan with id: {media_plan_id} not found", true);
            }

            var action_result = ActionValidator.CheckEditMediaPlanSpotsPermission(media_plan.Status, api_user_dto.Config.ApiConfig.Permissions);

            if (action_result.HasErrors)
            {
                return new BusinessActionResult<GroupUpdateResult<Spot>>(null, action_result.Error, true);
            }

            // The repository gets the schedule id from the stored plan alongside the caller's
            // spots and time window, and its GroupUpdateResult is returned unmapped.
            var result = await _mediaPlanRepository.UpdateMediaPlanSpotsAsync(api_client_id, media_plan.ScheduleId,media_plan_id, spots, start_time, end_time);

            return new BusinessActionResult<GroupUpdateResult<Spot>>(result);
        }
    }
}
