/*
 * Serves an API client's requests for networks, schedules, ad blocks, day costs, media items,
 * content downloads and play history, and wraps each answer in a BusinessActionResult. The
 * network, schedule, block, cost and download methods first resolve the API user from
 * api_client_id through the authentication manager. They then check that the requested network or
 * schedule belongs to that user and clamp date ranges by the user's configured DaysLimit before
 * reading from the repositories and mapping with AutoMapper. A failed check returns a result with
 * null data and a message instead of throwing. The media item and play history methods pass
 * api_client_id straight to their repositories. The download method maps the user's linked account
 * to an AuthRequest and forwards the request to the Solrovan REST service.
 */
using AspNetCoreUtils.CustomActionResult;
using AutoMapper;
using CommonUtils;
using CommonUtils.Exceptions;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Mp.FilterHelpers;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services.Api
{
    /// <inheritdoc cref="IIntegrationApi"/>
    public class IntegrationApi : IIntegrationApi
    {
        /// <summary>
        /// All dependencies are assigned once in the constructor and never changed, so the class
        /// keeps no per-call state and its methods can be called in any order.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly INetworkRepository _networkRepository;
        private readonly IScheduleRepository _scheduleRepository;
        private readonly IVirtualGridRepository _virtualGridRepository;
        private readonly ITariffScaleRepository _tariffScaleRepository;
        private readonly IMpSettingsRepository _mpSettingsRepository;
        private readonly IMediaItemRepository _mediaItemRepository;
        private readonly IPlayHistoryRepository _playHistoryRepository;
        private readonly ISolrovanRestApiService _solrovanRestApiService;

        /// <summary>
        /// Parameters are stored without null checks, so a missing dependency only fails when a
        /// method that uses it runs.
        /// </summary>
        public IntegrationApi(IMapper mapper, IAuthenticationManager authentication_manager,
            INetworkRepository network_repository, IScheduleRepository schedule_repository, IVirtualGridRepository virtual_grid_repository,
            ITariffScaleRepository tariff_scale_repository, IMpSettingsRepository mp_settings_repository, IMediaItemRepository media_item_repository,
            IPlayHistoryRepository play_history_repository, ISolrovanRestApiService solrovan_rest_api_service)
        {
            _mapper = mapper;
            _authenticationManager = authentication_manager;
            _networkRepository = network_repository;
            _scheduleRepository = schedule_repository;
            _virtualGridRepository = virtual_grid_repository;
            _tariffScaleRepository = tariff_scale_repository;
            _mpSettingsRepository = mp_settings_repository;
            _mediaItemRepository = media_item_repository;
            _playHistoryRepository = play_history_repository;
            _solrovanRestApiService = solrovan_rest_api_service;
        }

        #region NETWORK & SCHEDULE

        /// <inheritdoc cref="GetNetworksAsync"/>
        public async Task<BusinessActionResult<IEnumerable<NetworkInfo>>> GetNetworksAsync(int api_client_id)
        {
            // The null-conditional covers both a missing user and a user without a NetworkId, and
            // both give the same failure result.
            var user = await _authenticationManager.GetApiUserAsync(api_client_id);
            if (user?.NetworkId == null)
                return new BusinessActionResult<IEnumerable<NetworkInfo>>(null, "Failed to get user's network_id", true);

            var network = await _networkRepository.GetNetworkAsync(user.NetworkId.Value);
            var result = _mapper.Map<NetworkInfo>(network);

            // The list always holds exactly one entry: the user's own network.
            return new BusinessActionResult<IEnumerable<NetworkInfo>>(new List<NetworkInfo> {result});
        }

        /// <inheritdoc cref="GetSchedulesAsync"/>
        public async Task<BusinessActionResult<IEnumerable<ScheduleInfo>>> GetSchedulesAsync(int api_client_id, int network_id)
        {
            var user = await _authenticationManager.GetApiUserAsync(api_client_id);
            if (user?.NetworkId == null)
                return new BusinessActionResult<IEnumerable<ScheduleInfo>>(null, "Failed to get user's network_id", true);

            // The requested network must be the user's own network. A user on network 5 asking for
            // network 7 is denied.
            if (user.NetworkId != network_id)
                return new BusinessActionResult<IEnumerable<ScheduleInfo>>(null, $"Access to network with id='{network_id}' denied", true);

            var schedules = await _scheduleRepository.GetSchedulesAsync(network_id);
            // The join keeps only those schedules of the network that are also linked to the user.
            // A schedule linked to the user twice would appear twice, because Join yields one item
            // per match.
            var network_schedules = schedules.Join(user.ApiUserSchedules!, schedule => schedule.Id, us => us.ScheduleId, (schedule, us) => schedule);
            // ToList materializes the mapped schedules, so the loop below edits the same objects
            // that are returned.
            var result = _mapper.Map<IEnumerable<ScheduleInfo>>(network_schedules).ToList();

            // The VAT settings are read once and applied to every schedule in the result.
            var mp_settings = await _mpSettingsRepository.GetMpSettings();
            foreach (var schedule_info in result)
            {
                // Enabled only chooses the cost type. VatValue.Value is copied whether or not VAT
                // is enabled.
                schedule_info.CostType = mp_settings.VatValue.Enabled ? CostType.WithVat : CostType.WithoutVat;
                schedule_info.VatValue = mp_settings.VatValue.Value;
            }

            return new BusinessActionResult<IEnumerable<ScheduleInfo>>(result);
        }
        #endregion

        #region BLOCKS & TARIFFS

        /// <inheritdoc cref="GetBlocksAsync"/>
        public async Task<BusinessActionResult<IEnumerable<BlockInfo>>> GetBlocksAsync(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date)
        {
            var user = await _authenticationManager.GetApiUserAsync(api_client_id);
            if (user?.NetworkId == null)
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, "Failed to get user's network_id", true);

            // The schedule must be among the user's assigned schedules. All returns true on an
            // empty list, so a user with no schedules is always rejected.
            if (user.ApiUserSchedules!.All(x => x.ScheduleId != schedule_id))
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, $"Schedule with id='{schedule_id}' is invalid for user with id='{api_client_id}'", true);

            // The lookup is scoped to the user's network, so an assigned schedule from another
            // network still counts as not found.
            var schedule = await _scheduleRepository.GetScheduleAsync(user.NetworkId.Value, schedule_id);
            if (schedule == null)
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, $"Schedule with id='{schedule_id}' not found", true);

            // The order check runs on the caller's dates, before they are clamped below.
            if (start_date > end_date)
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, "'start_date' is greater than 'end_date'", true);

            // The allowed window spans DaysLimit days on either side of today. With DaysLimit 30
            // it runs from 30 days ago to 30 days ahead.
            var min_start_time = DateTime.Today.Subtract(TimeSpan.FromDays(user.Config.ApiConfig.DaysLimit));
            var max_end_time = DateTime.Today.Add(TimeSpan.FromDays(user.Config.ApiConfig.DaysLimit));

            // The clamping compares Ticks, and the rebuilt DateTime has Kind Unspecified. A
            // request lying wholly outside the window can end with start after end: with both
            // dates 40 days ahead and DaysLimit 30, start stays at 40 days and end becomes 30 days
            // ahead.
            start_date = new DateTime(Math.Max(min_start_time.Ticks, start_date.Ticks));
            end_date = new DateTime(Math.Min(max_end_time.Ticks, end_date.Ticks));

            // The repository call is synchronous and receives the whole user object along with the
            // clamped dates.
            var result = _virtualGridRepository.GetBlocks(user, schedule_id, start_date, end_date);

            return new BusinessActionResult<IEnumerable<BlockInfo>>(result);
        }

        /// <inheritdoc cref="GetBlocksWithUsedTimeAsync"/>
        public async Task<BusinessActionResult<IEnumerable<BlockInfo>>> GetBlocksWithUsedTimeAsync(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date)
        {
            var user = await _authenticationManager.GetApiUserAsync(api_client_id);
            if (user?.NetworkId == null)
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, "Failed to get user's network_id", true);

            if (user.ApiUserSchedules!.All(x => x.ScheduleId != schedule_id))
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, $"Schedule with id='{schedule_id}' is invalid for user with id='{api_client_id}'", true);

            var schedule = await _scheduleRepository.GetScheduleAsync(user.NetworkId.Value, schedule_id);
            if (schedule == null)
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, $"Schedule with id='{schedule_id}' not found", true);

            if (start_date > end_date)
                return new BusinessActionResult<IEnumerable<BlockInfo>>(null, "'start_date' is greater than 'end_date'", true);

            // Unlike GetBlocksAsync, the lower bound is today, so past blocks are never requested.
            // The window runs from today to today plus DaysLimit.
            var min_start_time = DateTime.Today;
            var max_end_time = DateTime.Today.Add(TimeSpan.FromDays(user.Config.ApiConfig.DaysLimit));

            start_date = new DateTime(Math.Max(min_start_time.Ticks, start_date.Ticks));
            end_date = new DateTime(Math.Min(max_end_time.Ticks, end_date.Ticks));

            var result = _virtualGridRepository.GetBlocksWithUsedTime(user, schedule_id, start_date, end_date);

            return new BusinessActionResult<IEnumerable<BlockInfo>>(result);
        }

        /// <inheritdoc cref="GetDayCostInfosAsync"/>
        public async Task<BusinessActionResult<IEnumerable<DayCostInfo>>> GetDayCostInfosAsync(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date)
        {
            // This method does not check NetworkId; it only needs the user's schedule links.
            var user = await _authenticationManager.GetApiUserAsync(api_client_id);

            // A null user, a null schedule list and an empty schedule list all give the same
            // failure.
            if (user?.ApiUserSchedules == null || !user.ApiUserSchedules.Any())
                return new BusinessActionResult<IEnumerable<DayCostInfo>>(null, "Failed to get user's schedules", true);

            // If the schedule is linked more than once, the first link's TariffScaleId decides the
            // pricing.
            var user_schedule = user.ApiUserSchedules.FirstOrDefault(x => x.ScheduleId == schedule_id);
            if (user_schedule == null)
                return new BusinessActionResult<IEnumerable<DayCostInfo>>(null, $"Schedule with id '{schedule_id}' id not assign to user", true);

            var tariff_scale = await _tariffScaleRepository.GetAsync(user_schedule.TariffScaleId);
            // A missing tariff scale throws PublicBusinessException instead of returning a failure
            // result like the other checks.
            if (tariff_scale == null)
                throw new PublicBusinessException($"Tariff scale with id '{user_schedule.TariffScaleId}' not found");

            var base_costs = tariff_scale.MpBaseCosts.ToList();
            // A scale with no base costs returns a failure, because every day would otherwise be
            // built from an empty list.
            if (base_costs.Count == 0)
                return new BusinessActionResult<IEnumerable<DayCostInfo>>(null, $"Tariff scale '{tariff_scale.Name}'(id={tariff_scale.ID}) has no supported cost types", true);

            // The period starts at the later of start_date and today and ends at the earlier of
            // end_date and today plus DaysLimit. With DaysLimit 7 and a request from 3 days ago to
            // 20 days ahead, the period runs from today to 7 days ahead, which is eight days.
            var today = DateTime.Today;
            var period_start = start_date > today ? start_date : today;
            var period_end = today.AddDays(user.Config.ApiConfig.DaysLimit);
            period_end = end_date < period_end ? end_date : period_end;

            var result = new List<DayCostInfo>();
            // The loop compares only the Date parts and includes both ends, producing one
            // DayCostInfo per day. If the start falls after the end, the result is an empty list,
            // because there is no start/end check here.
            for (; period_start.Date <= period_end.Date; period_start = period_start.AddDays(1))
            {
                // The same StepTariffications list is handed to every day.
                var day_cost = GetDayCostInfo(base_costs, period_start, schedule_id, tariff_scale.StepTariffications!);
                result.Add(day_cost);
            }

            return new BusinessActionResult<IEnumerable<DayCostInfo>>(result);
        }

        /// <summary>
        /// Narrows the base costs with GetCostsOnDate for the given date, drops entries without an
        /// Hour and sorts the rest by hour, so HourCosts come out in hour order.
        /// </summary>
        private static DayCostInfo GetDayCostInfo(IEnumerable<BaseCostDto> base_costs, DateTime date, int schedule_id, IList<StepTarifficationDto> stepTariffications)
        {
            var costs_on_date = base_costs
                .GetCostsOnDate(date)
                .Where(x => x.Hour != null)
                .OrderBy(x => x.Hour);

            // HourCosts drops entries that ToHourCostInfo maps to null. The step tariffications
            // are copied into new StepTariffication objects for every day.
            return new DayCostInfo
            {
                Date = date.Date,
                ScheduleId = schedule_id,
                HourCosts = costs_on_date.Select(x => ToHourCostInfo(x, stepTariffications)).Where(x => x != null).ToList(),
                StepTariffications = stepTariffications.Select(x => new StepTariffication { Ratio = x.Ratio, MaxDuration = x.MaxDuration, MinDuration = x.MinDuration }).ToList()
            };
        }

        /// <summary>
        /// The -1 fallback for Hour is not reached from GetDayCostInfo, which filters out null
        /// hours before calling this method.
        /// </summary>
        private static HourCostInfo ToHourCostInfo(BaseCostDto baseCost, IList<StepTarifficationDto> stepTariffications)
        {
            var tariff_type = baseCost.GetTariffScaleType();
            switch (tariff_type)
            {
                case TariffScaleType.PerSecond:
                    {
                        // For a per-second scale, Cost is treated as a per-unit price and multiplied
                        // by the spot duration. A cost of 2 with a duration of 30 gives 60.
                        return new HourCostInfo
                        {
                            Hour = baseCost.Hour ?? -1,
                            Cost = baseCost.Cost * baseCost.SpotDuration,
                            SpotDuration = baseCost.SpotDuration,
                            TariffType = tariff_type
                        };
                    }
                case TariffScaleType.ForPlacement:
                case TariffScaleType.ForStepping:
                    {
                        // For placement and stepping scales the cost is passed through unchanged and
                        // SpotDuration is left unset. The duration is priced through the step
                        // tariffications sent along with the day.
                        return new HourCostInfo
                        {
                            Hour = baseCost.Hour ?? -1,
                            Cost = baseCost.Cost,
                            TariffType = tariff_type
                        };
                    }
                // Any other tariff type yields null, and the caller filters those entries out.
                default: return null;
            }
        }
        #endregion

        #region MEDIA ITEM

        /// <inheritdoc cref="CreateMediaItemWithoutContentAsync"/>
        public async Task<BusinessActionResult<MediaItemInfo>> CreateMediaItemWithoutContentAsync(int api_client_id, MediaItem media_item, bool check_unique_name)
        {
            // The API model is mapped into a PhonogramDto and the check_unique_name flag is passed
            // through to the repository unchanged.
            var ph = _mapper.Map<PhonogramDto>(media_item);

            var result = await _mediaItemRepository.CreatePhWithoutContentAsync(api_client_id, ph, check_unique_name);
            return new BusinessActionResult<MediaItemInfo>(_mapper.Map<MediaItemInfo>(result));
        }

        /// <inheritdoc cref="CreateMediaItemWithContentAsync"/>
        public async Task<BusinessActionResult<MediaItemInfo>> CreateMediaItemWithContentAsync(int api_client_id, MediaItem media_item, IFormFile form_file, bool check_unique_name)
        {
            // The uploaded file goes to the repository together with the mapped item, so creation
            // and content upload happen in one call.
            var ph = _mapper.Map<PhDto>(media_item);

            var result = await _mediaItemRepository.CreatePhWithContentAsync(api_client_id, ph, form_file, check_unique_name);
            return new BusinessActionResult<MediaItemInfo>(_mapper.Map<MediaItemInfo>(result));
        }

        /// <inheritdoc cref="ReadMediaItemsAsync(int)"/>
        public async Task<BusinessActionResult<IEnumerable<MediaItemInfo>>> ReadMediaItemsAsync(int api_client_id)
        {
            // Returns every item of the client, mapped without filtering or paging.
            var data = await _mediaItemRepository.ReadPhAsync(api_client_id);
            return new BusinessActionResult<IEnumerable<MediaItemInfo>>(_mapper.Map<IEnumerable<MediaItemInfo>>(data.ToList()));
        }

        /// <inheritdoc cref="ReadMediaItemsAsync(int,MediaItemsFilterParams)"/>
        public async Task<BusinessActionResult<PagingResult<MediaItemInfo>>> ReadMediaItemsAsync(int api_client_id, MediaItemsFilterParams filter_params)
        {
            // All of the client's items are loaded, then filtered, paged and mapped in memory by
            // MediaItemFilterHelper.
            var data = await _mediaItemRepository.ReadPhAsync(api_client_id);
            return new BusinessActionResult<PagingResult<MediaItemInfo>>(MediaItemFilterHelper.FilterAndMap(data, filter_params, _mapper));
        }

        /// <inheritdoc cref="ReadMediaItemAsync"/>
        public async Task<BusinessActionResult<MediaItemInfo>> ReadMediaItemAsync(int api_client_id, int id)
        {
            var data = await _mediaItemRepository.ReadPhAsync(api_client_id);
            // Only the client's own items are searched. The null check below relies on a missing
            // item mapping to null.
            var media_item = _mapper.Map<MediaItemInfo>(data.FirstOrDefault(x => x.Id == id));

            // Not found is the only failure in this class that carries an explicit status code,
            // 404.
            return media_item == null ?
                new BusinessActionResult<MediaItemInfo>(null, HttpStatusCode.NotFound, $"MediaItem with id={id} not found", true) :
                new BusinessActionResult<MediaItemInfo>(media_item);
        }

        /// <inheritdoc cref="UpdateMediaItemWithoutContentAsync"/>
        public async Task<BusinessActionResult<MediaItemInfo>> UpdateMediaItemWithoutContentAsync(int api_client_id, MediaItem media_item, bool check_unique_name)
        {
            var ph = _mapper.Map<PhDto>(media_item);

            // The DTO returned by the repository replaces the local one, so the response reflects
            // the stored item.
            ph = await _mediaItemRepository.UpdatePhAsync(api_client_id, ph, check_unique_name);
            return new BusinessActionResult<MediaItemInfo>(_mapper.Map<MediaItemInfo>(ph));
        }

        /// <inheritdoc cref="UpdateMediaItemWithContentAsync"/>
        public async Task<BusinessActionResult<MediaItemInfo>> UpdateMediaItemWithContentAsync(int api_client_id, MediaItem media_item, IFormFile form_file, bool check_unique_name)
        {
            // Same flow as the update without content, plus the uploaded file passed to the
            // repository.
            var ph = _mapper.Map<PhDto>(media_item);

            var result = await _mediaItemRepository.UpdatePhWithContentAsync(api_client_id, ph, form_file, check_unique_name);
            return new BusinessActionResult<MediaItemInfo>(_mapper.Map<MediaItemInfo>(result));
        }

        /// <inheritdoc cref="DeleteMediaItemAsync"/>
        public async Task<BusinessActionResult> DeleteMediaItemAsync(int api_client_id, int id)
        {
            // The repository's boolean selects either the shared SuccessResult or a failure result
            // built with false as its second argument.
            return await _mediaItemRepository.DeletePhAsync(api_client_id, id) ? BusinessActionResult.SuccessResult : new BusinessActionResult("Failed to delete MediaItem", false);
        }

        /// <inheritdoc cref="UploadMediaItemContentAsync"/>
        public async Task<BusinessActionResult<MediaItemInfo>> UploadMediaItemContentAsync(int api_client_id, int media_item_id, IFormFile form_file)
        {
            // The repository receives the item id and the file, and its returned item is mapped
            // into the response.
            var result = await _mediaItemRepository.UploadMediaItemContentAsync(api_client_id, media_item_id, form_file);
            return new BusinessActionResult<MediaItemInfo>(_mapper.Map<MediaItemInfo>(result));
        }
        #endregion

        #region DOWNLOAD CONTENT

        /// <inheritdoc cref="GetDownloadContentRequestAsync"/>
        public async Task<BusinessActionResult<FileStreamWithLengthResult>> GetDownloadContentRequestAsync(int api_client_id, int id, string range)
        {
            // The chain from user through Covenantee to User fails as a whole if any link is null.
            var user_dto = (await _authenticationManager.GetApiUserAsync(api_client_id))?.Covenantee?.User;
            if (user_dto == null)
                return new BusinessActionResult<FileStreamWithLengthResult>(null, "Failed to get relation solrovan user", true);

            // The item is looked up only among the client's own items, so an id belonging to
            // another client returns not found.
            var audios = await _mediaItemRepository.ReadPhAsync(api_client_id);
            var audio = audios.FirstOrDefault(x => x.Id == id);
            if (audio == null)
                return new BusinessActionResult<FileStreamWithLengthResult>(null, $"MediaItem with id={id} not found", true);

            // The linked user's data is mapped into the credentials that the REST service call
            // needs.
            var auth_request = _mapper.Map<AuthRequest>(user_dto);

            // Range is forwarded unchanged, so the caller's byte-range header reaches the download
            // service.
            var request = new DownloadContentRequest
            {
                Id = id,
                Name = audio.Name,
                FileName = audio.FileName,
                AuthRequest = auth_request,
                Range = range
            };

            // The stream and its length come back from the service and are returned as they are.
            var result = await _solrovanRestApiService.DownloadContent(request);

            return new BusinessActionResult<FileStreamWithLengthResult>(result);
        }

        #endregion

        #region PLAY HISTORY

        /// <inheritdoc cref="GetPlayHistoryAsync"/>
        public async Task<BusinessActionResult<IEnumerable<PlayHistoryItem>>> GetPlayHistoryAsync(int api_client_id)
        {
            // There is no user lookup here; the repository receives api_client_id directly and its
            // items are mapped as a whole.
            var data = await _playHistoryRepository.GetPlayHistoryAsync(api_client_id);
            return new BusinessActionResult<IEnumerable<PlayHistoryItem>>(_mapper.Map<IEnumerable<PlayHistoryItem>>(data));
        }
        #endregion
    }
}
