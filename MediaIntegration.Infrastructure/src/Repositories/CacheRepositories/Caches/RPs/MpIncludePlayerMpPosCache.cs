using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.RPs
{
    /// <summary>
    /// Same loading and spot saving as its base, for the plans that the media planner ignores
    /// (player media plans); plan changes go to the player covenantee cache.
    /// </summary>
    public sealed class MpIncludePlayerMpPosCache : MpIncludeMpPosCache
    {
        public override string CacheName { get; } = nameof(MpIncludePlayerMpPosCache);

        public MpIncludePlayerMpPosCache(
            ApiServiceConfig config,
            IMapper mapper,
            IDbTableRowChangeChecker table_change_checker,
            IGridRepository grid_repository,
            IMediaItemRepository media_item_repository,
            IMpSettingsRepository mp_settings_repository,
            ITariffScaleRepository tariff_scale_repository,
            IVirtualGridRepository virtual_grid_repository,
            CovenanteeIncludePlayerMpCache covenantee_include_player_mp_cache
        ) : base(config, mapper, table_change_checker, grid_repository, media_item_repository, mp_settings_repository,
            tariff_scale_repository, virtual_grid_repository, covenantee_include_player_mp_cache)
        {
            MediaPlanIgnoreType = MediaPlanIgnoreType.IgnoreByMediaPlanner;
        }

        /// <summary>
        /// Adds the spots to the plan: the plan's spots already in the time range are saved again
        /// with them, in their order in the block, so the update keeps them as they are.
        /// </summary>
        public async Task<GroupUpdateResult<Spot>> AddMpSpots(
            ApiUserDto api_user,
            int schedule_id,
            int media_plan_id,
            List<Spot> spots,
            DateTime min_time,
            DateTime max_time)
        {
            var old_spots = await GetMpSpots(api_user, media_plan_id, min_time, max_time, null, null);
            var mp = await GetAsync(media_plan_id);

            return await UpdateMpSpots(api_user, schedule_id, media_plan_id,
                old_spots.OrderBy(x => mp.MpPositions.FirstOrDefault(mp_pos => mp_pos.Id == x.Id)?.BlockNumber).Concat(spots).ToList(),
                min_time, max_time);
        }
    }
}
