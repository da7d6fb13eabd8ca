/*
 * Serves the remote-player integration API by checking the calling API client and handing work to
 * repositories or the external REST service. AutoMapper converts between the domain models and the
 * DTOs on the way in and out. Each public method wraps its outcome in a BusinessActionResult, so
 * the failures detected here become error results rather than exceptions. Several methods first
 * load the API user through the authentication manager to reach its covenantee, its configuration
 * permissions or the covenantee's user. Media-plan edits read the stored plan before checking
 * permissions, so its saved status decides what is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AutoMapper;
using CommonUtils;
using MediaIntegration.Application;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Mp.FilterHelpers;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;

namespace MediaIntegration.Infrastructure.Services.Api
{
    /// <summary>
    /// Stateless facade over the injected collaborators; methods share no mutable state, so calls
    /// may come in any order.
    /// </summary>
    public class RemotePlayersIntegrationApi : IRemotePlayersIntegrationApi
    {
        /// <summary>
        /// Readonly collaborators assigned once by the constructor and shared by all methods.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly IMpSettingsRepository _mpSettingsRepository;
        private readonly IMediaItemNoCacheRepository _mediaItemNoCacheRepository;
        private readonly IPlayHistoryRepository _playHistoryRepository;
        private readonly IPlayerRepository _playerRepository;
        private readonly IPlayerProfileRepository _playerProfileRepository;
        private readonly ISolrovanRestApiService _solrovanRestApiService;
        private readonly IPlayerMediaPlanRepository _playerMediaPlanRepository;

        /// <summary>
        /// Stores each dependency as given; no argument is validated here.
        /// </summary>
        public RemotePlayersIntegrationApi(IMapper mapper, IAuthenticationManager authentication_manager, IMpSettingsRepository mp_settings_repository, IMediaItemNoCacheRepository media_item_no_cache_repository, IPlayHistoryRepository play_history_repository, IPlayerRepository player_repository, IPlayerProfileRepository player_profile_repository, ISolrovanRestApiService solrovan_rest_api_service, IPlayerMediaPlanRepository player_media_plan_repository)
        {
            _mapper = mapper;
            _authenticationManager = authentication_manager;
            _mpSettingsRepository = mp_settings_repository;
            _mediaItemNoCacheRepository = media_item_no_cache_repository;
            _playHistoryRepository = play_history_repository;
            _playerRepository = player_repository;
            _playerProfileRepository = player_profile_repository;
            _solrovanRestApiService = solrovan_rest_api_service;
            _playerMediaPlanRepository = player_media_plan_repository;
        }


        /// <summary>
        /// Resolves the API user and its covenantee, derives the earliest editable spot time, and
        /// passes it to the repository with the covenantee id, ph_id and the media-plan ids. The
        /// repository call is scoped by the covenantee, not by api_client_id. A missing user or
        /// covenantee short-circuits with an error result before any repository work.
        /// </summary>
        public async Task<BusinessActionResult<GroupUpdateResult<int>>> RemoveRelativeMediaItemSpotsAsync(int api_client_id, 
            int ph_id, 
            List<int> mediaplan_ids, 
            DateTime? start_time)
        {
            var api_user = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            if (api_user == null)
                return new BusinessActionResult<GroupUpdateResult<int>>(null, $"Api User with id: {api_client_id} not found");

            // CovenanteeId is nullable, and its Value is only read after this check.
            var covenantee_id = api_user.CovenanteeId;
            if (covenantee_id == null)
                return new BusinessActionResult<GroupUpdateResult<int>>(null, $"Covenantee for Api User with id {api_user.Id} not found");

            // Only Item1 of the range tuple is used. Without a start_time the range is computed
            // from the local DateTime.Now.
            var edit_spot_from = ApiUserDtoConfigHelper.GetSpotEditRange(api_user, start_time ?? DateTime.Now).Item1;

            var result = await _mediaItemNoCacheRepository
                .RemoveRelativeMediaItemSpotsAsync(covenantee_id.Value, ph_id, edit_spot_from, mediaplan_ids)
                .ConfigureAwait(false);

            return new BusinessActionResult<GroupUpdateResult<int>>(result);
        }

        /// <summary>
        /// Uses the same user and covenantee gate as the spot removal above. The statistics are
        /// then fetched for the covenantee rather than for the API client id.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<MediaItemMpStat>>> GetMediaItemsMpStatAsync(int api_client_id, 
            IEnumerable<int> media_item_ids)
        {
            var api_user = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            if (api_user == null)
                return new BusinessActionResult<IEnumerable<MediaItemMpStat>>(null, $"Api User with id: {api_client_id} not found");

            var covenantee_id = api_user.CovenanteeId;
            if (covenantee_id == null)
                return new BusinessActionResult<IEnumerable<MediaItemMpStat>>(null, $"Covenantee for Api User with id {api_user.Id} not found");

            var items = await _mediaItemNoCacheRepository.GetMediaItemsMpStatAsync(covenantee_id.Value, media_item_ids).ConfigureAwait(false);
            return new BusinessActionResult<IEnumerable<MediaItemMpStat>>(items);
        }

        /// <summary>
        /// Clamps the requested window to the last six months up to today, then maps the repository
        /// rows to PlayerPlayHistoryItem. No API user lookup is done here; api_client_id goes
        /// straight to the repository.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<PlayerPlayHistoryItem>>> GetPlayHistoryByPlayerAsync(int api_client_id, int player_id, DateTime start_date, DateTime end_date)
        {
            // DateTime.Today is local midnight. A clamped end_date therefore drops any time later
            // on the current day.
            var today = DateTime.Today;
            var six_month_before = DateTime.Today.AddMonths(-6);

            // The comparison works on Ticks, so DateTimeKind is ignored. Example: today is day D
            // and the caller asks for D minus one year to D plus ten days. The query becomes D
            // minus six months to D at midnight. A start that is already later than the clamped
            // end is passed on unchanged.
            start_date = new DateTime(Math.Max(six_month_before.Ticks, start_date.Ticks));
            end_date = new DateTime(Math.Min(today.Ticks, end_date.Ticks));

            var items = await _playHistoryRepository.GetPlayHistoryByPlayerAsync(api_client_id, player_id, start_date, end_date).ConfigureAwait(false);
            return new BusinessActionResult<IEnumerable<PlayerPlayHistoryItem>>(_mapper.Map<IEnumerable<PlayerPlayHistoryItem>>(items));
        }

        /// <summary>
        /// Loads every player of the client and filters and pages them in memory with
        /// PlayerFilterHelper. The cost therefore grows with the client's total player count, not
        /// with the page size.
        /// </summary>
        public async Task<BusinessActionResult<PagingResult<PlayerInfo>>> GetPlayersAsync(int api_client_id, PlayerFilterParams filter_params)
        {
            var players = await _playerRepository.GetAllPlayersAsync(api_client_id).ConfigureAwait(false);
            var filtered_data = PlayerFilterHelper.FilterAndMap(players, filter_params, _mapper);

            return new BusinessActionResult<PagingResult<PlayerInfo>>(filtered_data);
        }

        /// <summary>
        /// The not-found case is detected after mapping. It relies on AutoMapper mapping a null
        /// source to null, and then answers with HTTP 404 and the flag set.
        /// </summary>
        public async Task<BusinessActionResult<PlayerInfo>> GetPlayerAsync(int api_client_id, int player_id)
        {
            var player = await _playerRepository.GetPlayerAsync(api_client_id, player_id).ConfigureAwait(false);
            var result = _mapper.Map<PlayerInfo>(player);
            if (result == null)
                return new BusinessActionResult<PlayerInfo>(null, HttpStatusCode.NotFound, $"Player with id={player_id} not found", true);

            return new BusinessActionResult<PlayerInfo>(result);
        }

        /// <summary>
        /// Converts the domain Player to PlayerDto, lets the repository apply it for this client,
        /// and maps the returned DTO back to PlayerInfo.
        /// </summary>
        public async Task<BusinessActionResult<PlayerInfo>> UpdatePlayerAsync(int api_client_id, Player player)
        {
            var player_dto = _mapper.Map<PlayerDto>(player);
            var result = await _playerRepository.UpdatePlayerAsync(api_client_id, player_dto).ConfigureAwait(false);

            return new BusinessActionResult<PlayerInfo>(_mapper.Map<PlayerInfo>(result));
        }

        /// <summary>
        /// Pass-through. Which ids succeeded or failed is reported by the repository inside
        /// GroupUpdateResult.
        /// </summary>
        public async Task<BusinessActionResult<GroupUpdateResult<int>>> UnboundPlayersAsync(int api_client_id, List<int> player_ids)
        {
            var result = await _playerRepository.UnboundPlayersAsync(api_client_id, player_ids).ConfigureAwait(false);

            return new BusinessActionResult<GroupUpdateResult<int>>(result);
        }

        /// <summary>
        /// Applies one set of group parameters to all listed players. Per-id outcomes come back in
        /// the GroupUpdateResult.
        /// </summary>
        public async Task<BusinessActionResult<GroupUpdateResult<int>>> UpdatePlayersGroupParamsAsync(int api_client_id, List<int> player_ids, PlayerGroupParams group_params)
        {
            var result = await _playerRepository.UpdatePlayersGroupParamsAsync(api_client_id, player_ids, group_params).ConfigureAwait(false);

            return new BusinessActionResult<GroupUpdateResult<int>>(result);
        }

        /// <summary>
        /// Same load-then-filter pattern as GetPlayersAsync: every profile of the client is
        /// fetched, then PlayerProfileFilterHelper filters, pages and maps it.
        /// </summary>
        public async Task<BusinessActionResult<PagingResult<PlayerProfile>>> GetPlayerProfilesAsync(int api_client_id, PlayerProfileFilterParams filter_params)
        {
            var player_profiles = await _playerProfileRepository.GetPlayerProfilesAsync(api_client_id).ConfigureAwait(false);
            var filtered_data = PlayerProfileFilterHelper.FilterAndMap(player_profiles, filter_params, _mapper);

            return new BusinessActionResult<PagingResult<PlayerProfile>>(filtered_data);
        }

        /// <summary>
        /// A missing profile yields an error result with the flag set but, unlike GetPlayerAsync,
        /// without an explicit HTTP status code.
        /// </summary>
        public async Task<BusinessActionResult<PlayerProfile>> GetPlayerProfileAsync(int api_client_id, int id)
        {
            var dto = await _playerProfileRepository.GetPlayerProfileAsync(api_client_id, id).ConfigureAwait(false);
            var model = _mapper.Map<PlayerProfile>(dto);
            return model == null
                ? new BusinessActionResult<PlayerProfile>(null, $"PlayerProfile with id='{id}' not found", true)
                : new BusinessActionResult<PlayerProfile>(model);
        }

        /// <summary>
        /// The caller decides whether names must be unique. Media plans instead read that switch
        /// from the stored settings.
        /// </summary>
        public async Task<BusinessActionResult<PlayerProfile>> CreatePlayerProfileAsync(int api_client_id, BasePlayerProfile player_profile, bool check_unique_name)
        {
            var player_profile_dto = _mapper.Map<PlayerProfileDto>(player_profile);

            var created_player_profile_dto = await _playerProfileRepository.CreatePlayerProfileAsync(api_client_id, player_profile_dto, check_unique_name).ConfigureAwait(false);

            return new BusinessActionResult<PlayerProfile>(_mapper.Map<PlayerProfile>(created_player_profile_dto));
        }

        /// <summary>
        /// Update mirrors create: map the model to a DTO, let the repository persist it under the
        /// client and uniqueness rule, then map the stored result back.
        /// </summary>
        public async Task<BusinessActionResult<PlayerProfile>> UpdatePlayerProfileAsync(int api_client_id, PlayerProfile player_profile, bool check_unique_name)
        {
            var player_profile_dto = _mapper.Map<PlayerProfileDto>(player_profile);

            var updated_player_profile_dto = await _playerProfileRepository.UpdatePlayerProfileAsync(api_client_id, player_profile_dto, check_unique_name).ConfigureAwait(false);

            return new BusinessActionResult<PlayerProfile>(_mapper.Map<PlayerProfile>(updated_player_profile_dto));
        }

        /// <summary>
        /// The repository's boolean alone decides success. A false result produces a fixed failure
        /// message with the flag false.
        /// </summary>
        public async Task<BusinessActionResult> DeletePlayerProfileAsync(int api_client_id, int id)
        {
            var deleted = await _playerProfileRepository.DeletePlayerProfileAsync(api_client_id, id).ConfigureAwait(false);
            return deleted 
                ? BusinessActionResult.SuccessResult 
                : new BusinessActionResult("Failed to delete PlayerProfile", false);
        }

        /// <summary>
        /// Steps run in this order: the API config must exist, the media plan must exist for this
        /// client, and its stored status must allow spot edits. Only then are spots added. The
        /// schedule id comes from the stored plan, not from the caller.
        /// </summary>
        public async Task<BusinessActionResult<GroupUpdateResult<Spot>>> AddMediaPlanSpotsAsync(int api_client_id, int media_plan_id, List<Spot> spots)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            // The null-conditional chain rejects a missing user, a missing Config and a missing
            // ApiConfig with one message.
            if (api_user_dto?.Config?.ApiConfig == null)
                return new BusinessActionResult<GroupUpdateResult<Spot>>(null, $"Api User Configuration with id: {api_client_id} not found", true);

            var media_plan = await _playerMediaPlanRepository.ReadMediaPlanAsync(api_client_id, media_plan_id).ConfigureAwait(false);
            if (media_plan == null)
                return new BusinessActionResult<GroupUpdateResult<Spot>>(null, $"MediaPlan with id: {media_plan_id} not found", true);

            // Permission is judged from the plan's saved Status and the client's configured
            // Permissions. The first failing check's Error is returned as is.
            var check_result = ActionValidator.CheckEditMediaPlanSpotsPermission(media_plan.Status, api_user_dto.Config.ApiConfig.Permissions);
            if (check_result.HasErrors)
                return new BusinessActionResult<GroupUpdateResult<Spot>>(null, check_result.Error, true);

            var result = await _playerMediaPlanRepository.AddMediaPlanSpotsAsync(api_client_id, media_plan.ScheduleId, media_plan_id, spots)
                .ConfigureAwait(false);

            return new BusinessActionResult<GroupUpdateResult<Spot>>(result);
        }

        /// <summary>
        /// No not-found check here. A null DTO maps to null and is returned as a successful result.
        /// </summary>
        public async Task<BusinessActionResult<MediaPlanToPlayerAndProfiles>> ReadMediaPlanToPlayerAndProfilesAsync(int api_client_id, int id)
        {
            var dto = await _playerMediaPlanRepository.GetMediaPlanToPlayerAndProfilesDtoAsync(api_client_id, id).ConfigureAwait(false);

            return new BusinessActionResult<MediaPlanToPlayerAndProfiles>(_mapper.Map<MediaPlanToPlayerAndProfiles>(dto));
        }

        /// <summary>
        /// Maps the incoming link model to its DTO, saves it for this client, and returns the
        /// repository's version mapped back.
        /// </summary>
        public async Task<BusinessActionResult<MediaPlanToPlayerAndProfiles>> UpdateMediaPlanToPlayerAndProfilesAsync(int api_client_id, MediaPlanToPlayerAndProfiles media_plan_to_player_and_profiles)
        {
            var dto = _mapper.Map<MediaPlanToPlayerAndProfilesDto>(media_plan_to_player_and_profiles);

            var updated_dto = await _playerMediaPlanRepository.UpdateMediaPlanToPlayerAndProfilesDtoAsync(api_client_id, dto).ConfigureAwait(false);

            return new BusinessActionResult<MediaPlanToPlayerAndProfiles>(_mapper.Map<MediaPlanToPlayerAndProfiles>(updated_dto));
        }

        /// <summary>
        /// The optional start_time and end_time are forwarded to the repository untouched. A null
        /// DTO becomes a not-found error with the flag set.
        /// </summary>
        public async Task<BusinessActionResult<PlayerMediaPlanFullInfo>> ReadPlayerMediaPlanFullAsync(int api_client_id, int id, DateTime? start_time, DateTime? end_time)
        {
            var dto = await _playerMediaPlanRepository.GetMediaPlanFullAsync(api_client_id, id, start_time, end_time).ConfigureAwait(false);
            if (dto == null)
                return new BusinessActionResult<PlayerMediaPlanFullInfo>(null, $"MediaPlan with id: {id} not found", true);

            return new BusinessActionResult<PlayerMediaPlanFullInfo>(_mapper.Map<PlayerMediaPlanFullInfo>(dto));
        }

        /// <summary>
        /// No stored plan exists yet, so the create permission is checked against the Status in the
        /// incoming payload. player_media_plan_full.MediaPlan must therefore be non-null.
        /// </summary>
        public async Task<BusinessActionResult<PlayerMediaPlanFullResult>> CreatePlayerMediaPlanFullAsync(int api_client_id, 
            PlayerMediaPlanFullInfo player_media_plan_full, 
            int? interval)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            if (api_user_dto?.Config?.ApiConfig == null)
                return new BusinessActionResult<PlayerMediaPlanFullResult>(null, $"Api User Configuration with id: {api_client_id} not found", true);

            var check_result = ActionValidator.CheckCreateMediaPlanPermission(player_media_plan_full.MediaPlan.Status, api_user_dto.Config.ApiConfig.Permissions);
            if (check_result.HasErrors)
                return new BusinessActionResult<PlayerMediaPlanFullResult>(null, check_result.Error, true);

            var mp_settings = await _mpSettingsRepository.GetMpSettings().ConfigureAwait(false);
            // CheckUniqueMediaPlanName is nullable. Reading Value requires the stored setting to
            // be present, otherwise Nullable throws InvalidOperationException.
            var check_unique_media_plan_name = mp_settings.CheckUniqueMediaPlanName.Value;

            // Mapping happens only after the permission and settings checks pass, so a rejected
            // request does no mapping work.
            var dto = _mapper.Map<PlayerMediaPlanFullInfoDto>(player_media_plan_full);
           
            // interval is passed through as given, including null. Its interpretation belongs to
            // the repository.
            var created_dto = await _playerMediaPlanRepository
                .CreateMediaPlanFullAsync(api_client_id, 
                    dto,
                    interval, 
                    check_unique_media_plan_name)
                .ConfigureAwait(false);

            return new BusinessActionResult<PlayerMediaPlanFullResult>(_mapper.Map<PlayerMediaPlanFullResult>(created_dto));
        }

        /// <summary>
        /// Reads the stored plan by the id carried in the payload and checks update/delete
        /// permission against that stored status, not the payload's status. Then it persists with
        /// the settings-driven uniqueness rule and the optional time window.
        /// </summary>
        public async Task<BusinessActionResult<PlayerMediaPlanFullResult>> UpdatePlayerMediaPlanFullAsync(int api_client_id, 
            PlayerMediaPlanFull player_media_plan_full, 
            int? interval, 
            DateTime? start_time, 
            DateTime? end_time)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            if (api_user_dto?.Config?.ApiConfig == null)
                return new BusinessActionResult<PlayerMediaPlanFullResult>(null, $"Api User Configuration with id: {api_client_id} not found", true);

            // The plan must already exist for this client; otherwise a not-found error is returned
            // before any permission check.
            var media_plan = await _playerMediaPlanRepository.ReadMediaPlanAsync(api_client_id, player_media_plan_full.MediaPlan.Id).ConfigureAwait(false);
            if (media_plan == null)
                return new BusinessActionResult<PlayerMediaPlanFullResult>(null, $"MediaPlan with id: {player_media_plan_full.MediaPlan.Id} not found", true);

            var check_result = ActionValidator.CheckUpdateDeleteMediaPlanPermission(media_plan.Status, api_user_dto.Config.ApiConfig.Permissions);
            if (check_result.HasErrors)
                return new BusinessActionResult<PlayerMediaPlanFullResult>(null, check_result.Error, true);

            // Settings are read after the permission check, so a rejected update never touches the
            // settings repository.
            var mp_settings = await _mpSettingsRepository.GetMpSettings().ConfigureAwait(false);
            var check_unique_media_plan_name = mp_settings.CheckUniqueMediaPlanName.Value;

            var dto = _mapper.Map<PlayerMediaPlanFullDto>(player_media_plan_full);

            var updated_dto = await _playerMediaPlanRepository
                .UpdateMediaPlanFullAsync(api_client_id, 
                    dto,
                    interval, 
                    check_unique_media_plan_name,
                    start_time,
                    end_time)
                .ConfigureAwait(false);

            return new BusinessActionResult<PlayerMediaPlanFullResult>(_mapper.Map<PlayerMediaPlanFullResult>(updated_dto));
        }


        /// <summary>
        /// Runs a chain of lookups: API user, its covenantee, the covenantee's user, the player for
        /// this client, and the player's schedule. Any gap returns a specific error with the flag
        /// set. The slice is then requested from the external REST service with the player id and
        /// date.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>> GetScheduleSliceByPlayerAsync(int api_client_id, int player_id, DateTime date)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            if (api_user_dto == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Api User with id={api_client_id} not found", true);

            if (api_user_dto.Covenantee == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Covenantee for Api User with id={api_user_dto.Id} not found", true);

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Solrovan User for Covenantee with id={api_user_dto.Covenantee.Id} not found", true);

            var player_dto = await _playerRepository.GetPlayerAsync(api_client_id, player_id).ConfigureAwait(false);
            if (player_dto == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Player with id={player_id} for Api User with id={api_user_dto.Id} not found", true);

            // The schedule id is only required to be present. It is not sent in the request below.
            if (player_dto.ScheduleId == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Schedule for Player with id={player_id} not found", true);

            // The REST call authenticates with credentials mapped from the covenantee's user, not
            // from the API client itself.
            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            var req = new ScheduleSliceByPlayerRequest
            {
                Id = player_id,
                Date = date,
                AuthRequest = auth_request
            };
            var result = await _solrovanRestApiService.GetScheduleSliceByPlayerAsync(req).ConfigureAwait(false);
            return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(result);
        }

        /// <summary>
        /// Profile variant of the schedule slice. The caller names the schedule, and it must be one
        /// the API user is assigned to. The covenantee's user, and then the profile for this
        /// client, must also exist before the request is sent.
        /// </summary>
        public async Task<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>> GetScheduleSliceByPlayerProfileAsync(int api_client_id, int profile_id, int schedule_id, DateTime date)
        {
            var api_user_dto = await _authenticationManager.GetApiUserAsync(api_client_id).ConfigureAwait(false);
            if (api_user_dto == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Api User with id={api_client_id} not found", true);

            // All returns true when no assignment matches, including for an empty collection. A
            // user with no assigned schedules is therefore always rejected.
            if (api_user_dto.ApiUserSchedules.All(x=>x.ScheduleId != schedule_id))
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Schedule with id='{schedule_id}' is invalid for Api User id='{api_client_id}'", true);

            if (api_user_dto.Covenantee == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Covenantee for Api User with id={api_user_dto.Id} not found", true);

            var user_dto = api_user_dto.Covenantee.User;
            if (user_dto == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Solrovan User for Covenantee with id={api_user_dto.Covenantee.Id} not found", true);

            // The profile lookup only confirms existence for this client. Its data is not used to
            // build the request.
            var profile_dto = await _playerProfileRepository.GetPlayerProfileAsync(api_client_id, profile_id).ConfigureAwait(false);
            if (profile_dto == null)
                return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(null, $"Profile with id={profile_id} for Api User with id={api_user_dto.Id} not found", true);

            var auth_request = _mapper.Map<AuthRequest>(user_dto);
            // Unlike the player variant, the caller-supplied schedule id is included in the
            // request alongside the profile id and date.
            var req = new ScheduleSliceByPlayerProfileRequest
            {
                Id = profile_id,
                Date = date,
                AuthRequest = auth_request,
                ScheduleId = schedule_id
            };
            var result = await _solrovanRestApiService.GetScheduleSliceByPlayerProfileAsync(req).ConfigureAwait(false);
            return new BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>(result);
        }
    }
}
