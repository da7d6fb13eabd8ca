/*
 * Exposes media plan and spot operations to API clients as BusinessActionResult values, and uses
 * AutoMapper to turn repository DTOs into API models. Reads go straight to IMediaPlanRepository
 * without loading the caller's configuration. Each write first loads the API user through
 * IAuthenticationManager, then (except create) loads the stored plan, then asks ActionValidator
 * whether the caller's permissions allow the action for the plan's status. A failed check ends the
 * call early with a null payload and a message rather than an exception. Create and update also
 * read the MP settings so the repository knows whether to check plan names for uniqueness.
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
    public class MediaPlanIntegrationApi : IMediaPlanIntegrationApi
    {
        /// <summary>
        /// Converts MediaPlanDto to and from the API's MediaPlanInfo and MediaPlan models.
        /// </summary>
        readonly IMapper _mapper;

        /// <summary>
        /// Source of the per-client API user whose Config.ApiConfig.Permissions drives each
        /// permission check in the write methods.
        /// </summary>
        readonly IAuthenticationManager _authenticationManager;

        /// <summary>
        /// Queried on every create and update for the name-uniqueness flag; this class keeps no
        /// copy of the settings between calls.
        /// </summary>
        readonly IMpSettingsRepository _mpSettingsRepository;

        /// <summary>
        /// Handles all persistence of plans and spots; each call is scoped by the api_client_id
        /// passed in.
        /// </summary>
        readonly IMediaPlanRepository _mediaPlanRepository;


        /// <summary>
        /// Dependencies are stored unchanged and not checked, so a null one only shows up when a
        /// method first dereferences it.
        /// </summary>
        public MediaPlanIntegrationApi(IMapper mapper, IAuthenticationManager authentication_manager,
            IMpSettingsRepository mp_settings_repository, IMediaPlanRepository media_plan_repository)
        {
            _mapper                 = mapper;
            _authenticationManager  = authentication_manager;
            _mpSettingsRepository   = mp_settings_repository;
            _mediaPlanRepository    = media_plan_repository;
        }

        /// <summary>
        /// There is no user lookup or permission check; whatever the repository returns for this
        /// client is mapped into MediaPlanInfo items.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<MediaPlanInfo>>> ReadMediaPlansAsync(int api_client_id)
        {
            var media_plan_dtos = await _mediaPlanRepository.ReadMediaPlansAsync(api_client_id);

            return new BusinessActionResult<IEnumerable<MediaPlanInfo>>(_mapper.Map<IEnumerable<MediaPlanInfo>>(media_plan_dtos));
        }

        public async Task<BusinessActionResult<MediaPlanInfo>> ReadMediaPlanAsync(int api_client_id, int id)
        {
            var media_plan_dto = await _mediaPlanRepository.ReadMediaPlanAsync(api_client_id, id);

            // A null from the repository becomes a not-found result that carries the requested id,
            // instead of reaching the mapper.
            if (media_plan_dto == null)
            {
                return new BusinessActionResult<MediaPlanInfo>(null, $"MediaPlan with id: {id} not found", true);
            }

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(media_plan_dto));
        }

        /// <summary>
        /// Permission is judged on the Status the caller wants the new plan to have, because no
        /// stored plan exists yet; interval is passed through untouched.
        /// </summary>
        public async Task<BusinessActionResult<MediaPlanInfo>> CreateMediaPlanAsync(int api_client_id, MediaPlanInfo media_plan, int? interval)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id);

            // The null-conditional chain treats a missing user, Config or ApiConfig the same way,
            // so the later Permissions reads cannot hit a null reference.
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

            // Settings are fetched only after validation passes, so a rejected request does no
            // settings read.
            var mp_settings = await _mpSettingsRepository.GetMpSettings();

            var check_unique = mp_settings.CheckUniqueMediaPlanName.Value;

            // The object mapped back is the repository's stored result, not the input, so any
            // values the repository set on the record reach the caller.
            var new_media_plan_dto = await _mediaPlanRepository.CreateMediaPlanAsync(api_client_id, media_plan_dto, interval, check_unique);

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(new_media_plan_dto));
        }

        /// <summary>
        /// Permission depends on the status already stored, not on the status in the incoming
        /// MediaPlan, which is why the plan is loaded by media_plan.Id first.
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

            // The stored DTO was only needed for the permission check; it is replaced by the
            // mapped input so that the update writes the caller's values.
            media_plan_dto  = _mapper.Map<MediaPlanDto>(media_plan);

            var mp_settings = await _mpSettingsRepository.GetMpSettings();

            var check_unique = mp_settings.CheckUniqueMediaPlanName.Value;

            media_plan_dto = await _mediaPlanRepository.UpdateMediaPlanAsync(api_client_id, media_plan_dto, check_unique);

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(media_plan_dto));
        }

        /// <summary>
        /// Uses the same three gates as update: a configured user, an existing plan, and permission
        /// for the stored status.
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

            // The repository's boolean becomes the shared SuccessResult or a failure message; this
            // failure passes false as the second argument, where the earlier rejections pass true.
            return result ? BusinessActionResult.SuccessResult : new BusinessActionResult("Failed to DeleteMediaPlanAsync", false);
        }

        /// <summary>
        /// The validator receives both the stored status and the target status, so whether a change
        /// is allowed can depend on where the plan starts.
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

            // The repository returns the plan after the change, and that is what gets mapped;
            // interval is forwarded as given, including null.
            media_plan_dto = await _mediaPlanRepository.ChangeMediaPlanStatusAsync(api_client_id, media_plan_id, status, interval);

            return new BusinessActionResult<MediaPlanInfo>(_mapper.Map<MediaPlanInfo>(media_plan_dto));
        }

        /// <summary>
        /// As with the other reads, there is no user or permission check; a null start_time or
        /// end_time goes to the repository as is, and the Spot list is wrapped without mapping.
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

            // The stored plan supplies two things: its status for the permission check, and its
            // ScheduleId, which the caller does not send.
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

            // The GroupUpdateResult<Spot> from the repository is returned as is, with no
            // AutoMapper step.
            var result = await _mediaPlanRepository.UpdateMediaPlanSpotsAsync(api_client_id, media_plan.ScheduleId, media_plan_id, spots, start_time, end_time);

            return new BusinessActionResult<GroupUpdateResult<Spot>>(result);
        }
    }
}
