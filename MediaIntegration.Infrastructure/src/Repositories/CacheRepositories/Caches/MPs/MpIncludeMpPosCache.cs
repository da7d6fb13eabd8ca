/*
 * Keeps media plans in a trackable cache, each with its phonograms and positions, and reads and
 * rewrites a plan's spots for an API user. The plans come from mp_mediaplans left-joined with
 * mp_phonograms and mp_positions; CheckDbStateAsync compares row stamps to pick cached plans to
 * refresh or drop. GetMpSpots checks a cached plan's covenantee and builds spots from it.
 * UpdateMpSpots first validates the spots and checks access, then locks the plan when it has no
 * caller transaction. Inside one transaction UpdateMediaPlanSpots works out block time, deletes,
 * updates, adds and phonogram changes, and writes them. After commit the plan is reread into both
 * caches and rejected spots are reported next to the stored ones.
 */
using AutoMapper;
using CommonUtils.Exceptions;
using CommonUtils.Models;
using CommonUtils.Models.Helpers;
using Dapper;
using DataUtils.Common.Sql;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Helpers;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    public class MpIncludeMpPosCache : BaseTrackableCache<MediaPlanDto>
    {
        public override string CacheName { get; } = nameof(MpIncludeMpPosCache);

        /// <summary>
        /// The three tables that ReadDbItemsAsync joins, handed to the base cache together with the
        /// row change checker.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables =
        {
            PelrodexTable.MpMediaPlans,
            PelrodexTable.MpPositions,
            PelrodexTable.MpPhonograms
        };
        protected readonly IMediaItemRepository MediaItemRepository;
        protected readonly IMpSettingsRepository MpSettingsRepository;
        protected readonly ITariffScaleRepository TariffScaleRepository;
        protected readonly CovenanteeIncludeMpCache CovenanteeIncludeMpCache;
        protected readonly IVirtualGridRepository VirtualGridRepository;
        protected readonly IGridRepository GridRepository;
        /// <summary>
        /// Sent as an int to the ignoreByMediaPlaner column in both cache queries and in the access
        /// check run by UpdateMpSpots. It is protected and not readonly, and the constructor does
        /// not set it.
        /// </summary>
        protected MediaPlanIgnoreType MediaPlanIgnoreType;

        public MpIncludeMpPosCache(
            ApiServiceConfig config,
            IMapper mapper,
            IDbTableRowChangeChecker table_change_checker,
            IGridRepository grid_repository,
            IMediaItemRepository media_item_repository,
            IMpSettingsRepository mp_settings_repository,
            ITariffScaleRepository tariff_scale_repository,
            IVirtualGridRepository virtual_grid_repository,
            CovenanteeIncludeMpCache covenantee_include_mp_cache
        ) : base(config, mapper, table_change_checker, DependentTables)
        {
            GridRepository = grid_repository;
            MediaItemRepository = media_item_repository;
            MpSettingsRepository = mp_settings_repository;
            TariffScaleRepository = tariff_scale_repository;
            VirtualGridRepository = virtual_grid_repository;
            CovenanteeIncludeMpCache = covenantee_include_mp_cache;
        }

        /// <summary>
        /// Runs entirely on the caller's connection and transaction: the plan via GetAsync, then
        /// the user's phonograms, the plan's tariff scale and the settings. BuildMpSpots gets the
        /// time window as given.
        /// </summary>
        public async Task<IEnumerable<Spot>> GetMpSpots(
            ApiUserDto api_user, int media_plan_id, DateTime min_time, DateTime max_time, SqlConnection connection, DbTransaction transaction)
        {
            var mp = await GetAsync(media_plan_id, connection, transaction);

            if (mp == null)
            {
                throw new PublicBusinessException($"MediaPlan with id '{media_plan_id}' not found");
            }

            // A plan that belongs to another covenantee raises an access error rather than being
            // returned.
            if (mp.CovenanteeId != api_user.CovenanteeId)
            {
                throw new PublicBusinessException($"Access denied to MediaPlan with id '{media_plan_id}'");
            }

            var phs = (await MediaItemRepository.ReadPhAsync(api_user.Id, connection, transaction)).ToList();

            var ts = await TariffScaleRepository.GetAsync(mp.TariffScalesId, connection, transaction);

            var mp_settings = await MpSettingsRepository.GetMpSettings(connection, transaction);

            return mp.BuildMpSpots(ts, phs, mp_settings, min_time, max_time);
        }

        /// <summary>
        /// Bad spots do not abort the call. They are marked on their SpotModel and come back in
        /// RejectedItems, and only user, access and lock problems throw. Order matters: validate,
        /// check access, lock, transaction, write, commit, reread and cache, unlock, then build the
        /// result.
        /// </summary>
        public async Task<GroupUpdateResult<Spot>> UpdateMpSpots(
            ApiUserDto api_user,
            int schedule_id,
            int media_plan_id,
            List<Spot> spots,
            DateTime min_time,
            DateTime max_time,
            SqlConnection ext_connection = null, DbTransaction ext_transaction = null)
        {
            // Checked before any database work so that a user without a covenantee fails fast;
            // UpdateMediaPlanSpots repeats the check inside the transaction.
            if (!api_user.CovenanteeId.HasValue || api_user.Covenantee == null)
            {
                throw new PublicBusinessException($"ApiUser '{api_user.Id}' has no Covenantee");
            }

            // Sets MediaPlanId on the caller's Spot objects and marks errors on the models;
            // flagged models stay in the list so they can be reported.
            var spot_models = PrepareSpotModels(
                 api_user, schedule_id, media_plan_id, spots);

            // Read without the connection, so outside the coming transaction. Only phonograms
            // referenced by some spot are kept, flagged spots included, and the same list later
            // feeds both placement and BuildMpSpots.
            var phs = (await MediaItemRepository.ReadPhAsync(api_user.Id))
                .Where(
                    ph => spot_models.Any(
                        spot_model => spot_model.Spot.MediaItemId == ph.Id))
                .ToList();

            // Built from the configured connection string and the optional caller connection and
            // transaction; the using declaration disposes it when the method exits.
            using var connection_proxy = new SqlConnectionProxy(
                Config.PelrodexConnectionString, ext_connection, ext_transaction);

            // False also when the plan exists but its ignore flag differs from
            // MediaPlanIgnoreType, so such a plan is reported as not found.
            var is_access_granted = await CheckAccessToMediaPlan(
                media_plan_id, api_user.CovenanteeId.Value, MediaPlanIgnoreType, connection_proxy.Instance, connection_proxy.Transaction);

            if (!is_access_granted)
            {
                throw new PublicBusinessException("MediaPlan not found");
            }

            // The lock is checked and set only when the proxy holds no transaction yet, that is
            // when the caller passed none.
            if (connection_proxy.Transaction == null)
            {
                var is_unlocked = await MediaPlanQueryHelper
                    .CheckMediaPlanDbObjectUnlockAsync(
                        media_plan_id, connection_proxy.Instance, connection_proxy.Transaction);

                if (!is_unlocked)
                {
                    throw new PublicBusinessException($"MediaPlan '{media_plan_id}' is already in use");
                }

                // Set before BeginTransactionAsync and without a transaction, so the lock row does
                // not depend on the update's commit or rollback.
                await MediaPlanQueryHelper.SetMediaPlanDbObjectLockAsync(
                    api_user, media_plan_id, connection_proxy.Instance);
            }

            // Every write in UpdateMediaPlanSpots, the phonograms, the positions and the plan
            // dates, shares this one transaction.
            await connection_proxy.BeginTransactionAsync();

            try
            {
                await UpdateMediaPlanSpots(
                    api_user,
                    media_plan_id,
                    spot_models,
                    phs,
                    min_time,
                    max_time,
                    connection_proxy.Instance, connection_proxy.Transaction);

                await connection_proxy.CommitTransactionAsync();
            }
            catch
            {
                // The bare throw below rethrows the original exception with its stack after
                // rollback and lock release.
                await connection_proxy.RollbackTransactionAsync();
                // A lock that this method set is released on failure too.
                if (connection_proxy.Transaction == null)
                {
                    await MediaPlanQueryHelper.ResetMediaPlanDbObjectLockAsync(
                        media_plan_id, connection_proxy.Instance);
                }
                throw;
            }

            // Reread from the database after commit, so the cached plan and the returned spots
            // show the stored rows rather than the in-memory DTO changed during the update.
            var updated_mp = await MediaPlanQueryHelper
                .GetMediaPlanExtendedAsync(
                    Mapper, media_plan_id, connection_proxy.Instance, connection_proxy.Transaction);
            // The reread has no discounts: they are read as ReadDbItemsAsync reads them, so the
            // costs below and the cached plan keep them.
            if ((await DiscountsQueryHelper.ReadMpUsedDiscountsAsync(new List<int> { media_plan_id },
                    connection_proxy.Instance, connection_proxy.Transaction)).TryGetValue(media_plan_id, out var used_discounts))
                updated_mp.UsedDiscounts = used_discounts;

            // The same reread object goes into this cache and into the covenantee cache.
            AddToTempCache(updated_mp);
            CovenanteeIncludeMpCache.UpdateLocalMediaPlan(updated_mp);

            // On success the lock is released only after both caches hold the new plan.
            if (connection_proxy.Transaction == null)
            {
                await MediaPlanQueryHelper.ResetMediaPlanDbObjectLockAsync(
                    media_plan_id, connection_proxy.Instance);
            }

            // The tariff scale and settings are read with no connection arguments, after the
            // transaction and the lock are over.
            var ts = await TariffScaleRepository.GetAsync(updated_mp.TariffScalesId);

            var mp_settings = await MpSettingsRepository.GetMpSettings();

            var updated_items = new ObservableCollection<Spot>(
                updated_mp.BuildMpSpots(ts, phs, mp_settings, min_time, max_time));

            // The spot models carry errors from PrepareSpotModels and from the placement passes,
            // because the same SpotModel objects were mutated throughout.
            return BuildMpSpotGroupResult(spot_models, updated_items);
        }

        /// <summary>
        /// Spots with MediaPlanId 0 are taken into the target plan first, so only spots naming
        /// another plan get WrongMediaPlanId. The position in block is the 1-based index in request
        /// order within each BlockId group. For example, spots A (block X), C (block Y) and B
        /// (block X) give A=1, B=2, C=1, and the returned list reads A, B, C. Numbers are assigned
        /// before any error marking, so a flagged spot still uses up its number.
        /// </summary>
        protected List<SpotModel> PrepareSpotModels(
            ApiUserDto api_user, int schedule_id, int media_plan_id, List<Spot> spots)
        {
            foreach (var spot in spots
                .Where(x => x.MediaPlanId == 0))
            {
                spot.MediaPlanId = media_plan_id;
            }

            List<SpotModel> spot_models = new();

            foreach (var spot_group in spots.GroupBy(x => x.BlockId))
            {
                spot_models.AddRange(spot_group.Select(
                    (x, index_in_block) =>
                    {
                        return new SpotModel(x, (short) (index_in_block + 1));
                    }));
            }

            foreach (var spot_model in spot_models.Where(x => x.Spot.MediaPlanId != media_plan_id))
            {
                spot_model.ErrorType = ReasonType.WrongMediaPlanId;
            }
            
            // The repository may be null; then no block permission check is made.
            if (VirtualGridRepository != null && spot_models.Any())
            {
                var spot_models_with_no_errors = spot_models
                    .Where(x => !x.HasError)
                    .ToList();

                if (spot_models_with_no_errors.Any())
                {
                    var min_time = spot_models_with_no_errors.Min(x => x.DateWithHour);
                    // One hour is added so the last spot's hour is covered: valid spots at 10:00
                    // and 12:00 ask for blocks from 10:00 to 13:00.
                    var max_time = spot_models_with_no_errors.Max(x => x.DateWithHour) + TimeSpan.FromHours(1);

                    var allowed_block_ids = VirtualGridRepository
                        .GetBlocks(api_user, schedule_id, min_time, max_time)
                        .Select(x => x.Id)
                        .ToList();

                    foreach (var spot_model in spot_models_with_no_errors
                        .Where(x => !allowed_block_ids.Contains(x.Spot.BlockId)))
                    {
                        // Only spots with no earlier error are checked, so a spot keeps its first
                        // error type.
                        spot_model.ErrorType = ReasonType.BlockIsNotExistOrNotAllowed;
                    }
                }
            }

            return spot_models;
        }

        /// <summary>
        /// Flagged models become rejected items with their own error type and message. Accepted
        /// spots that cannot be found among the reread spots are added with CommitError and no
        /// message.
        /// </summary>
        protected static GroupUpdateResult<Spot> BuildMpSpotGroupResult(
            List<SpotModel> spot_models, ObservableCollection<Spot> updated_items)
        {
            ObservableCollection<RejectedItem<Spot>> rejected_items = new(
                spot_models
                    .Where(x => x.HasError)
                    .Select(x => new RejectedItem<Spot>(x.Spot, x.ErrorType, x.ErrorMessage))
            );

            // Accepted spots that do not appear among the positions reread after commit are
            // reported as CommitError.
            var missing_spots = SpotHelper.FindRejectedSpots(
                spot_models.Where(x => !x.HasError).Select(x => x.Spot),
                updated_items);
            foreach (var missing_spot in missing_spots)
            {
                rejected_items.Add(new RejectedItem<Spot>(missing_spot, ReasonType.CommitError, null));
            }

            return new GroupUpdateResult<Spot>
            {
                UpdatedItems = updated_items,
                RejectedItems = rejected_items
            };
        }

        /// <summary>
        /// Needs the proxy's open transaction. The plan is reread inside it, and the block infos
        /// are built from its positions and from valid spots and then completed by
        /// AddDurationToGridBlockInfosAsync. The placement passes split the spots into delete,
        /// update and add lists, and the phonograms are written before the positions because a
        /// position needs the PlanNumber of the phonogram row returned by UpdateMpPhsAsync. The
        /// phonogram config must be built after the placement passes, which remove deleted
        /// positions from media_plan_dto.MpPositions.
        /// </summary>
        private async Task UpdateMediaPlanSpots(
           ApiUserDto api_user_dto,
           int media_plan_id,
           List<SpotModel> spot_models,
           List<PhDto> phs,
           DateTime min_time,
           DateTime max_time,
           SqlConnection connection,
           DbTransaction transaction)
        {
            if (!api_user_dto.NetworkId.HasValue)
            {
                throw new PublicBusinessException($"ApiUser '{api_user_dto.Id}' has no Network");
            }

            if (!api_user_dto.CovenanteeId.HasValue || api_user_dto.Covenantee == null)
            {
                throw new PublicBusinessException($"ApiUser '{api_user_dto.Id}' has no Covenantee");
            }

            if (api_user_dto.Config?.ApiConfig == null)
            {
                throw new PublicBusinessException($"ApiUser '{api_user_dto.Id}' has no Integration Api Config");
            }

            var media_plan_dto = await MediaPlanQueryHelper
                .GetMediaPlanExtendedAsync(Mapper, media_plan_id, connection, transaction);

            var grid_block_infos = GetGridBlockInfos(
                media_plan_dto.MpPositions, 
                spot_models
                    .Where(x => !x.HasError)
                    .Select(x => x.Spot));

            // The returned list replaces the old one; the placement passes need its GridBlockId
            // and BlockDuration values.
            grid_block_infos = await AddDurationToGridBlockInfosAsync(
                api_user_dto.NetworkId.Value, connection, transaction, media_plan_dto.ScheduleId, grid_block_infos);

            var mp_pos_query_tmp_config = BuildMpPosUpdateQueryTmpConfig(
                api_user_dto,
                media_plan_dto,
                grid_block_infos,
                spot_models,
                phs, 
                min_time, 
                max_time);

            var mp_ph_update_query_config = BuildMpPhUpdateQueryConfig(
                mp_pos_query_tmp_config,
                api_user_dto.Covenantee.Id,
                media_plan_dto);

            var new_mp_ph = await MediaPlanQueryHelper.UpdateMpPhsAsync(
                connection,
                transaction, 
                Mapper, 
                media_plan_id, 
                mp_ph_update_query_config);

            var mp_pos_update_query_config = BuildMpPosUpdateQueryConfig(
                mp_pos_query_tmp_config,
                media_plan_dto,
                api_user_dto.Covenantee.UserId,
                new_mp_ph);

            var mp_positions = await MediaPlanQueryHelper.UpdateMpPosAsync(
                connection,
                transaction, 
                Mapper, 
                media_plan_id, 
                mp_pos_update_query_config);

            // Plan dates become the day parts of the earliest and latest positions from
            // UpdateMpPosAsync; for example 10:00 on day D and 18:00 on day D+2 give D and D+2.
            // With no positions the range is today to tomorrow.
            var min_mp_pos_date = mp_positions.Any()
                ? mp_positions.Min(x => x.Date).Date
                : DateTime.Today;

            var max_mp_pos_date = mp_positions.Any()
                ? mp_positions.Max(x => x.Date).Date
                : DateTime.Today.AddDays(1);
            // Local time, passed to UpdateMpDatesAsync with the new date range.
            var current_time = DateTime.Now;

            await MediaPlanQueryHelper
                .UpdateMpDatesAsync(
                    connection,
                    transaction,
                    media_plan_id,
                    min_mp_pos_date,
                    max_mp_pos_date,
                    current_time);
        }

        /// <summary>
        /// Virtual hook around the helper, which gets GridRepository, the network and the schedule.
        /// TryGetGridBlockInfo later treats a block info whose GridBlockId is still 0 as not found.
        /// </summary>
        protected virtual async Task<List<GridBlockInfo>> AddDurationToGridBlockInfosAsync(
            int network_id, SqlConnection connection, DbTransaction transaction, int schedule_id, List<GridBlockInfo> grid_block_infos)
        {
            return await MediaPlanQueryHelper.AddIdAndDurationToGridBlockInfosAsync(
                GridRepository, connection, transaction, network_id, schedule_id, grid_block_infos);
        }

        /// <summary>
        /// Builds one block info for each distinct DateWithHour, BlockType and BlockTypePosition,
        /// first from existing positions and then from spots. Duplicates are dropped by a linear
        /// search, so an existing block is listed once however many positions and spots use it.
        /// </summary>
        protected List<GridBlockInfo> GetGridBlockInfos(
            IEnumerable<MpPositionDto> mp_positions, IEnumerable<Spot> spots)
        {
            var block_infos = new List<GridBlockInfo>();

            void AddToBlockInfos(DateTime date, int block_type, int position)
            {
                if (block_infos.Any(
                    x =>
                        x.DateWithHour == date &&
                        x.BlockType == block_type &&
                        x.BlockTypePosition == position))
                {
                    return;
                }

                block_infos.Add(new GridBlockInfo
                {
                    DateWithHour = date,
                    BlockType = block_type,
                    BlockTypePosition = position
                });
            }

            // Position dates are used as they are, while spot dates are rebuilt below from day
            // plus hour; both must match exactly for one block to be shared.
            foreach (var mp_position in mp_positions)
            {
                AddToBlockInfos(mp_position.Date, mp_position.Type, mp_position.Position);
            }

            foreach (var spot in spots)
            {
                if (!BlockInfoHelper.DeconstructBlockId(
                    spot.BlockId,
                    out var date,
                    out var hour,
                    out var block_type,
                    out var position))
                {
                    // An undecodable BlockId adds no block info, so that spot later gets
                    // BlockNotFound in TryGetGridBlockInfo.
                    continue;
                }

                // The day part of the decoded date plus the decoded hour: day D and hour 14 give D
                // at 14:00.
                AddToBlockInfos(date.Date + TimeSpan.FromHours(hour), (int)block_type, position);
            }

            return block_infos;
        }

        /// <summary>
        /// Works in three passes that share mutable state: the ReservedTime values of the block
        /// infos, media_plan.MpPositions, and the error fields and BlockReservedTimeChangeMs of the
        /// spot models. The first pass deletes existing positions in the window that no valid spot
        /// keeps, and frees their block time. The second works out how much block time each valid
        /// spot adds or frees. The third places spots against block durations and sorts them into
        /// update and add lists.
        /// </summary>
        protected virtual MpPosUpdateQueryTmpConfig BuildMpPosUpdateQueryTmpConfig(
            ApiUserDto api_user,
            MediaPlanDto media_plan,
            IList<GridBlockInfo> grid_block_infos,
            List<SpotModel> spot_models,
            List<PhDto> phs,
            DateTime min_time,
            DateTime max_time)
        {
            var mp_pos_update_query_tmp_config = new MpPosUpdateQueryTmpConfig();

            // ToList iterates over a copy, so removing from media_plan.MpPositions inside the loop
            // is allowed.
            foreach (var mp_pos in media_plan.MpPositions.ToList())
            {
                // The window is half-open: positions before min_time or at and after max_time are
                // left untouched and are neither deleted nor counted.
                if (mp_pos.Date < min_time || mp_pos.Date >= max_time)
                {
                    continue;
                }

                // A position whose id matches a valid spot is kept and will be updated; any other
                // position in the window is deleted.
                if (spot_models.Any(x => !x.HasError && x.Spot.Id == mp_pos.Id))
                {
                    continue;
                }

                var ph = media_plan.GetPhByMpPosId(mp_pos.Id, phs);

                mp_pos_update_query_tmp_config.ToDelete.Add(mp_pos);
                // Removed from the plan so that the phonogram config counts no plan numbers for it
                // and the position config cannot find it to update.
                media_plan.MpPositions.Remove(mp_pos);

                if (ph == null)
                {
                    continue;
                }

                // The block is matched by date and GridBlockId, which
                // AddDurationToGridBlockInfosAsync filled in; no match means no time is freed.
                var grid_block_info = grid_block_infos
                    .FirstOrDefault(x =>
                        x.DateWithHour == mp_pos.Date &&
                        x.GridBlockId == mp_pos.GridBlockId);

                if (grid_block_info == null)
                {
                    continue;
                }

                var time_to_subtract = ph.RuntimeMs;
                grid_block_info.ReservedTime -= time_to_subtract;
            }

            // A spot whose phonogram is missing gets MediaItemNotFound here and is left out of the
            // third pass.
            foreach (var spot in spot_models.Where(x => !x.HasError))
            {
                if (TryGetMediaItem(phs, spot, out var media_item_dto))
                {
                    var media_item_time = media_item_dto.RuntimeMs;

                    var media_plan_item_old_time = 0;
                    if (spot.Spot.Id > 0)
                    {
                        media_plan_item_old_time = media_plan.GetPhByMpPosId(spot.Spot.Id, phs)?.RuntimeMs ?? 0;
                    }

                    // The net change in block time: replacing a 30000 ms phonogram with a 45000 ms
                    // one gives +15000, and a new 45000 ms spot gives +45000.
                    spot.BlockReservedTimeChangeMs = media_item_time - media_plan_item_old_time;
                    spot.Status = media_item_dto.GetStatus();
                }
            }

            // Ascending change order lets spots that free time go before spots that need it. With
            // a 60000 ms block holding 50000 and spots of -15000 and +20000, the first brings it
            // to 35000 and the second to 55000, which fits. In the other order the +20000 spot
            // would reach 70000 and be rejected. OrderBy buffers when the loop starts, so errors
            // from the second pass are already excluded.
            foreach (var spot_model in spot_models
                .Where(x => !x.HasError)
                .OrderBy(x => x.BlockReservedTimeChangeMs))
            {
                if (HasWrongPlacementDate(min_time, max_time, spot_model))
                {
                    continue;
                }

                if (!TryGetGridBlockInfo(grid_block_infos, spot_model, out var grid_block_info))
                {
                    continue;
                }

                // Strictly greater, so a spot that fills the block exactly is accepted.
                if (grid_block_info.ReservedTime + spot_model.BlockReservedTimeChangeMs > grid_block_info.BlockDuration)
                {
                    spot_model.ErrorType = ReasonType.BlockHasNotEnoughFreeTime;
                    continue;
                }

                // The accepted spot's change is booked at once, so the next spot in the same block
                // sees the new ReservedTime.
                spot_model.BlockInfo = grid_block_info;
                grid_block_info.ReservedTime += spot_model.BlockReservedTimeChangeMs;

                // A positive Id means an existing position to update; otherwise a new one is
                // added.
                if (spot_model.Spot.Id > 0)
                {
                    mp_pos_update_query_tmp_config.ToUpdate.Add(spot_model);
                }
                else
                {
                    mp_pos_update_query_tmp_config.ToAdd.Add(spot_model);
                }
            }

            return mp_pos_update_query_tmp_config;
        }

        /// <summary>
        /// new_ph_ids holds the distinct media items used by added and updated spots.
        /// kept_plan_numbers holds the plan numbers of positions still on the plan that are not
        /// being updated, which excludes the positions the first pass removed. New phonogram rows
        /// are made only for media items that no existing phonogram of the plan has.
        /// </summary>
        protected static MpPhUpdateQueryConfig BuildMpPhUpdateQueryConfig(
            MpPosUpdateQueryTmpConfig mp_pos_config,
            int covenantee_id,
            MediaPlanDto media_plan)
        {
            var mp_ph_update_query_config = new MpPhUpdateQueryConfig();

            var new_ph_ids = mp_pos_config.ToAdd
                .Select(x => x.Spot.MediaItemId)
                .Concat(mp_pos_config.ToUpdate.Select(x => x.Spot.MediaItemId))
                .Distinct()
                .ToList();

            // Phonograms with no PhId, or whose PhId no added or updated spot uses, are deleted,
            // unless a position left as it is (e.g. outside the requested window) still uses them.
            var kept_plan_numbers = media_plan.MpPositions
                .Where(mp_pos => mp_pos_config.ToUpdate.All(x => x.Spot.Id != mp_pos.Id))
                .Select(mp_pos => mp_pos.PlanNumber)
                .ToList();

            foreach (var old_mp_phonogram in media_plan.MpPhonograms.Where(
                mp_ph => (!mp_ph.PhId.HasValue || !new_ph_ids.Contains(mp_ph.PhId.Value)) && !kept_plan_numbers.Contains(mp_ph.PlanNumber)))
            {
                mp_ph_update_query_config.ToDelete.Add(old_mp_phonogram.Id);
            }

            // New plan numbers start at 1 and skip every number held by any existing phonogram of
            // the plan, those about to be deleted included. With numbers 1, 2 and 4 in use, two
            // new phonograms get 3 and 5.
            short plan_number = 0;

            foreach (var new_ph_id in new_ph_ids.Where(
                ph_id => media_plan.MpPhonograms.All(p => p.PhId != ph_id)))
            {
                plan_number++;

                while (media_plan.MpPhonograms.Any(x => x.PlanNumber == plan_number))
                {
                    plan_number++;
                }

                var new_mp_phonogram = new MpPhonogramDto
                {
                    PhId = new_ph_id,
                    MediaPlanId = media_plan.Id,
                    CovenanteeId = covenantee_id,
                    PlanNumber = plan_number,
                    UsePlannedDuration = true
                };
                mp_ph_update_query_config.MpPhToAdd.Add(new_mp_phonogram);
            }

            return mp_ph_update_query_config;
        }

        /// <summary>
        /// Turns the plan into row changes: the deletes are copied, updated positions get their
        /// fields from the spot, its block info and the matching new phonogram, and added spots
        /// become new position DTOs. An update whose position is no longer on the plan is appended
        /// to the tmp config's ToAdd, which the add loop reads afterwards, so it is inserted as a
        /// new position.
        /// </summary>
        protected static MpPosUpdateQueryConfig BuildMpPosUpdateQueryConfig(
            MpPosUpdateQueryTmpConfig query_tmp_config,
            MediaPlanDto media_plan,
            int user_id,
            IReadOnlyCollection<MpPhonogramDto> new_mp_phs)
        {
            var mp_pos_update_query_config = new MpPosUpdateQueryConfig();

            foreach (var mp_position in query_tmp_config.ToDelete)
            {
                mp_pos_update_query_config.ToDelete.Add(mp_position);
            }

            foreach (var spot in query_tmp_config.ToUpdate)
            {
                var mp_pos = media_plan.MpPositions.FirstOrDefault(x => x.Id == spot.Spot.Id);

                if (mp_pos == null)
                {
                    query_tmp_config.ToAdd.Add(spot);
                    continue;
                }

                // The plan number comes from the phonogram rows returned by UpdateMpPhsAsync,
                // matched on PhId; with no match the position stays unchanged and the spot gets no
                // error type here.
                var new_mp_ph = new_mp_phs.FirstOrDefault(x => x.PhId == spot.Spot.MediaItemId);

                if (new_mp_ph == null)
                {
                    continue;
                }

                mp_pos.Date = spot.DateWithHour;
                mp_pos.PlanNumber = new_mp_ph.PlanNumber;
                mp_pos.GridBlockId = spot.BlockInfo.GridBlockId;
                mp_pos.BlockTime = spot.BlockInfo.BlockTime;
                mp_pos.ClockID = spot.BlockInfo.ClockId;
                // BlockNumber takes the 1-based index within the block that PrepareSpotModels
                // assigned.
                mp_pos.BlockNumber = spot.PositionInBlock;
                mp_pos.Type = spot.BlockInfo.BlockType;
                mp_pos.Position = spot.BlockInfo.BlockTypePosition;
                mp_pos.PlacementMethod = spot.Spot.PlacementMethod;
                mp_pos.SortPosition = spot.Spot.SortPosition;

                mp_pos_update_query_config.ToUpdate.Add(mp_pos);
            }

            foreach (var spot in query_tmp_config.ToAdd)
            {
                // BlockInfo is set only when the third placement pass accepts a spot, so anything
                // else in ToAdd is skipped.
                if (spot.BlockInfo == null)
                {
                    continue;
                }

                var new_mp_phonogram = new_mp_phs.FirstOrDefault(x => x.PhId == spot.Spot.MediaItemId);

                if (new_mp_phonogram == null)
                {
                    continue;
                }

                var new_mp_position = new MpPositionDto
                {
                    MediaPlanId = media_plan.Id,
                    UsersId = user_id,
                    Date = spot.DateWithHour,
                    PlanNumber = new_mp_phonogram.PlanNumber,
                    Version = media_plan.Status.GetVersion(),
                    GridBlockId = spot.BlockInfo.GridBlockId,
                    BlockTime = spot.BlockInfo.BlockTime,
                    ClockID = spot.BlockInfo.ClockId,
                    BlockNumber = spot.PositionInBlock,
                    Type = spot.BlockInfo.BlockType,
                    Position = spot.BlockInfo.BlockTypePosition,
                    PlacementMethod = spot.Spot.PlacementMethod,
                    SortPosition = spot.Spot.SortPosition
                };

                mp_pos_update_query_config.ToAdd.Add(new_mp_position);
            }

            return mp_pos_update_query_config;
        }

        /// <summary>
        /// Half-open window: with max_time 12:00 a spot at 12:00 is rejected. The message shows
        /// both bounds in the current culture's general short format.
        /// </summary>
        protected static bool HasWrongPlacementDate(DateTime min_time, DateTime max_time, SpotModel spot_model)
        {
            if (spot_model.DateWithHour >= min_time && spot_model.DateWithHour < max_time)
            {
                return false;
            }

            spot_model.ErrorType = ReasonType.WrongPlacementDate;
            spot_model.ErrorMessage = $"Available interval: from '{min_time:g}' to '{max_time:g}'";

            return true;
        }

        /// <summary>
        /// Matches the phonogram Id against the spot's MediaItemId and marks MediaItemNotFound when
        /// there is none.
        /// </summary>
        protected static bool TryGetMediaItem(IEnumerable<PhDto> phs, SpotModel spot_model, out PhDto ph)
        {
            ph = phs.FirstOrDefault(x => x.Id == spot_model.Spot.MediaItemId);

            if (ph != null)
            {
                return true;
            }

            spot_model.ErrorType = ReasonType.MediaItemNotFound;

            return false;
        }

        /// <summary>
        /// Matches on the spot model's DateWithHour, BlockType and BlockNumber. A block info whose
        /// GridBlockId is still 0 counts as missing and gets the same BlockNotFound error.
        /// </summary>
        protected static bool TryGetGridBlockInfo(
            IEnumerable<GridBlockInfo> grid_block_infos,
            SpotModel spot_model,
            out GridBlockInfo grid_block_info)
        {
            grid_block_info = grid_block_infos.FirstOrDefault(block_info =>
                 block_info.DateWithHour == spot_model.DateWithHour &&
                 block_info.BlockType == (int)spot_model.BlockType &&
                 block_info.BlockTypePosition == spot_model.BlockNumber);

            if (grid_block_info != null && grid_block_info.GridBlockId != 0)
            {
                return true;
            }

            spot_model.ErrorType = ReasonType.BlockNotFound;

            return false;
        }

        /// <summary>
        /// Rereads only ids and stamps for the cached plan ids. A plan is refreshed when it is not
        /// in the cache, when its stamp differs, or when DtoListAreEqualTo finds its phonogram or
        /// position list different from the cached one. Cached ids missing from the result are
        /// returned for deletion, and that includes plans whose ignore flag no longer matches
        /// MediaPlanIgnoreType.
        /// </summary>
        protected override async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(
            IReadOnlyDictionary<int, CacheItem<MediaPlanDto>> cache, SqlConnection connection, DbTransaction transaction)
        {
            var db_stamp_only_items = await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction);

            var db_stamp_state = db_stamp_only_items
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First());

            var different = new List<int>();

            foreach (var (model_id, model) in db_stamp_state)
            {
                if (!cache.TryGetValue(model_id, out var item) || model.StampLong != item.Model.StampLong)
                {
                    different.Add(model_id);
                    continue;
                }

                var are_mp_ph_equal = item.Model.MpPhonograms.DtoListAreEqualTo(model.MpPhonograms);
                var are_mp_pos_equal = item.Model.MpPositions.DtoListAreEqualTo(model.MpPositions);

                if (!are_mp_ph_equal || !are_mp_pos_equal)
                {
                    different.Add(model_id);
                }
            }

            var not_in_db = cache.Keys
                .Where(id => !db_stamp_state.ContainsKey(id))
                .ToList();

            return (different, not_in_db);
        }

        protected override async Task<List<MediaPlanDto>> ReadDbItemsAsync(
            IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // The two left joins give one row for each phonogram and position pair of a plan;
            // ReadFromDbAsync removes the repeats. Dapper expands IN @ids into one parameter per
            // id.
            string sql_query = @"
                SELECT * 
                FROM mp_mediaplans as mp 
                    LEFT JOIN mp_phonograms as mph ON mph.mediaplan_id = mp.id 
                    LEFT JOIN mp_positions as mpos ON mpos.mediaplans_id = mp.id 
                WHERE mp.id IN @ids 
                  AND mp.ignoreByMediaPlaner = @ignoreType;";

            var result = await ReadFromDbAsync(connection, sql_query, new 
            {
                ids, 
                ignoreType = (int)MediaPlanIgnoreType
            }, transaction);

            // Discounts are read in one query for all loaded plans and attached only to plans that
            // have an entry.
            var grouped_discounts =
                await DiscountsQueryHelper.ReadMpUsedDiscountsAsync(
                    result.Select(x => x.Id).Distinct().ToList(), connection, transaction);

            foreach (var mp in result.Where(x => grouped_discounts.ContainsKey(x.Id)))
            {
                mp.UsedDiscounts = grouped_discounts[mp.Id];
            }

            // Interlocked makes the counter increase atomic when reads overlap.
            Interlocked.Increment(ref TestReadDbItemsCount);
            return result;
        }

        protected override async Task<List<MediaPlanDto>> ReadDbStampOnlyItemsAsync(
            IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            // Only ids and stamps are selected, the same shape CheckDbStateAsync compares against
            // the cached lists.
            string sql_query = @"
                SELECT mp.id, mp.stamp, mph.id, mph.stamp, mpos.id, mpos.stamp 
                FROM mp_mediaplans as mp 
                    LEFT JOIN mp_phonograms as mph ON mph.mediaplan_id = mp.id 
                    LEFT JOIN mp_positions as mpos ON mpos.mediaplans_id = mp.id 
                WHERE mp.id IN @ids 
                  AND mp.ignoreByMediaPlaner = @ignoreType;";

            var result = await ReadFromDbAsync(connection, sql_query, new 
            {
                ids,
                ignoreType = (int)MediaPlanIgnoreType
            }, transaction);

            Interlocked.Increment(ref TestReadDbStampCount);
            return result;
        }

        /// <summary>
        /// Dapper's multi-mapping makes a new plan object for each row, with at most one phonogram
        /// and one position from the left joins. Rows are grouped by plan id and the first object
        /// is kept. Its lists are replaced by the non-null children of the group, ordered by id and
        /// with one child per id. A plan with 2 phonograms and 3 positions arrives as 6 rows and
        /// leaves with 2 and 3. Plans come out ordered by id and are mapped to DTOs with
        /// AutoMapper.
        /// </summary>
        private async Task<List<MediaPlanDto>> ReadFromDbAsync(
            SqlConnection connection, string query, object query_params, DbTransaction transaction)
        {
            var query_result = await connection.QueryAsync<mp_mediaplans, mp_phonograms, mp_positions, mp_mediaplans>(
                query,
                (mp, mp_ph, mp_pos) =>
                {
                    if (mp_ph != null)
                    {
                        mp.mp_phonograms.Add(mp_ph);
                    }
                    if (mp_pos != null)
                    {
                        mp.mp_positions.Add(mp_pos);
                    }
                    return mp;
                },
                query_params,
                transaction
            );

            var records_db = query_result
                .GroupBy(x => x.id)
                .Select(grouping =>
                {
                    var db_rec = grouping.First();
                    db_rec.mp_positions = grouping
                        .Select(x => x.mp_positions.SingleOrDefault())
                        .Where(x => x != null)
                        .OrderBy(x => x.id)
                        .GroupBy(x => x.id)
                        .Select(x => x.First())
                        .ToList();
                    db_rec.mp_phonograms = grouping
                        .Select(x => x.mp_phonograms.SingleOrDefault())
                        .Where(x => x != null)
                        .OrderBy(x => x.id)
                        .GroupBy(x => x.id)
                        .Select(x => x.First())
                        .ToList();
                    return db_rec;
                })
                .OrderBy(x => x.id);

            return Mapper.Map<IEnumerable<MediaPlanDto>>(records_db).ToList();
        }

        /// <summary>
        /// Grants access only when exactly one plan row matches the id, the covenantee and the
        /// ignore type; it runs on the given connection and transaction.
        /// </summary>
        public static async Task<bool> CheckAccessToMediaPlan(
            int media_plan_id,
            int covenantee_id,
            MediaPlanIgnoreType media_plan_ignore_type,
            SqlConnection connection, DbTransaction transaction)
        {
            var is_access_granted = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM mp_mediaplans
                WHERE id = @media_plan_id 
                  AND covenantees_id = @covenantee_id 
                  AND ignoreByMediaPlaner = @ignore_type;",
                new
                {
                    media_plan_id,
                    covenantee_id,
                    ignore_type = (int)media_plan_ignore_type
                }, transaction) == 1;

            return is_access_granted;
        }
    }
}
