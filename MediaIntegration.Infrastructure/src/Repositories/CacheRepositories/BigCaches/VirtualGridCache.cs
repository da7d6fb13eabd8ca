/*
 * Keeps an in-memory map, per network, of every day's play blocks, taken from the broadcast grids,
 * and answers queries about which blocks fall in a time range and how much free time each has for
 * a schedule. Each refresh (InitAsync or UpdateAsync) builds a complete new map through
 * BuildNewCacheAsync, diffs it against the current one in CompareCaches, swaps the volatile
 * reference, and publishes a VirtualGridUpdatedNotification through MediatR when something
 * changed. The base class builds blocks only, over 180 days back to 365 days ahead.
 * VirtualGridWithUsedTimeCache covers today to 365 days ahead and adds each schedule's booked time
 * from runtime records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Common.MetricCollectors;
using CommonUtils.Extensions;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.Helpers;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Helpers;
using MediaIntegration.Infrastructure.Services.Brains;
using MediatR;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches
{
    public class VirtualGridCache : IDbChecker
    {
        private readonly ApiServiceConfig _config;
        private readonly IMediator _mediator;
        private readonly GridsFullCache _gridsCache;
        public string DbCheckerName => nameof(VirtualGridWithUsedTimeCache);
        public int UpdateIntervalMagnifier { get; }

        /// <summary>
        /// Replaced as a whole on every rebuild and never mutated in place after publication, so
        /// GetBlockInfo enumerates either the old or the new map, never a half-built one. Starts
        /// empty, so queries before InitAsync return no blocks.
        /// </summary>
        private volatile IReadOnlyDictionary<int, VirtualNetwork> _cache = new Dictionary<int, VirtualNetwork>();
        /// <summary>
        /// Holds one network's days, keyed by the calendar date at midnight, and the latest
        /// LastChanged among the network's grids.
        /// </summary>
        protected class VirtualNetwork
        {
            public DateTime GridLastChanged { get; set; }
            public Dictionary<DateTime, VirtualDay> DayBlocks { get; } = new Dictionary<DateTime, VirtualDay>();
        }

        /// <summary>
        /// Holds one day of a network: the grid chosen for that date and its blocks, indexed first
        /// by hour of the grid (0–23) and then by the 1-based order of the block within that hour.
        /// </summary>
        protected class VirtualDay
        {
            public int? GridId { get; set; }
            public DateTime? GridLastChanged { get; set; }

            /// <summary>
            /// Outer key is the hour number and inner key is the block number, so a block is
            /// addressed as (hour, block number) both here and when comparing caches.
            /// </summary>
            public Dictionary<int, Dictionary<int, VirtualBlock>> Blocks { get; } = new Dictionary<int, Dictionary<int, VirtualBlock>>();

            /// <summary>
            /// Returns false and keeps the existing block when the (hour, block number) slot is
            /// already taken; otherwise creates the hour's dictionary on first use.
            /// </summary>
            public bool AddBlock(int hour_number, int block_number, VirtualBlock block)
            {
                if (Blocks.TryGetValue(hour_number, out var hour_blocks))
                {
                    if (hour_blocks.ContainsKey(block_number)) return false;
                    hour_blocks.Add(block_number, block);
                }
                else
                {
                    Blocks.Add(hour_number, new Dictionary<int, VirtualBlock>{ { block_number, block } });
                }
                return true;
            }

            /// <summary>
            /// Looks the block up by type and per-type position rather than by block number,
            /// because that is how runtime records identify it. Returns false, adding nothing, when
            /// the hour or the matching block is absent.
            /// </summary>
            public bool AddUsedTime(int hour_number, int block_type, int block_type_position, int schedule_id, int add_used_time_ms)
            {
                if (!Blocks.TryGetValue(hour_number, out var hour_blocks)) 
                    return false;
                // Example: in an hour with blocks of types A, B, A, the call for type A with
                // position 1 matches the third block.
                var virtual_block = hour_blocks.Values.FirstOrDefault(x => x.Type == block_type && x.Position == block_type_position);
                if (virtual_block == null) return false;
                // Repeated runtimes for the same schedule and block are summed, so two spots of
                // 30000 ms give 60000 ms of used time.
                if (virtual_block.ScheduleBlocks.TryGetValue(schedule_id, out var schedule_block) && schedule_block != null)
                    schedule_block.UsedTimeMs += add_used_time_ms;
                else
                    virtual_block.ScheduleBlocks[schedule_id] = new VirtualScheduleBlock { UsedTimeMs = add_used_time_ms };
                return true;
            }
        }

        /// <summary>
        /// One play block as placed in a grid hour, together with the used time of each schedule
        /// that has bookings in it.
        /// </summary>
        public class VirtualBlock : IPlayBlockInfo
        {
            public int PlayBlockId { get; set; }
            public string Name { get; set; }
            public int Type { get; set; }
            public int Position { get; set; }
            public TimeSpan BeginTimeInClock { get; set; }
            public int FullTimeMs { get; set; }
            public bool FixedStartTime { get; set; }
            public Dictionary<int, VirtualScheduleBlock> ScheduleBlocks { get; } = new Dictionary<int, VirtualScheduleBlock>();

            /// <summary>
            /// Returns 0 for a schedule with no booking in this block, so its free time equals the
            /// block's full time.
            /// </summary>
            public int GetUsedTimeMs(int schedule_id)
            {
                if (!ScheduleBlocks.ContainsKey(schedule_id)) return 0;
                return ScheduleBlocks[schedule_id].UsedTimeMs;
            }
        }

        public class VirtualScheduleBlock
        {
            public int UsedTimeMs { get; set; }
        }

        /// <summary>
        /// The update interval magnifier comes straight from the default in the cache update
        /// options.
        /// </summary>
        public VirtualGridCache(ApiServiceConfig config, IMediator mediator, GridsFullCache grids_cache)
        {
            _config = config;
            _mediator = mediator;
            _gridsCache = grids_cache;
            UpdateIntervalMagnifier = config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier;
        }
        
        /// <summary>
        /// Initialisation and periodic updates do the same full rebuild.
        /// </summary>
        public Task InitAsync(SqlConnection connection)
        {
            return UpdateAsync(connection);
        }

        public Task UpdateAsync(SqlConnection connection)
        {
            return RebuildCacheAsync(connection);
        }
        
        /// <summary>
        /// Returns an empty sequence when the user has no network or that network has no grids in
        /// the cache. The result is sorted by the constructed block id.
        /// </summary>
        public IEnumerable<BlockInfo> GetBlockInfo(ApiUserDto user, int schedule_id, DateTime start_interval, DateTime end_interval)
        {
            // Networks with no grids are never added to the cache, so they also land in this
            // branch.
            if (!user.NetworkId.HasValue || !_cache.TryGetValue(user.NetworkId.Value, out var network_vgrid))
                return Enumerable.Empty<BlockInfo>();
            LinkedList<BlockInfo> block_infos = new LinkedList<BlockInfo>();
            foreach (var (date, vgrid_day) in network_vgrid.DayBlocks)
            {
                // A coarse filter that drops whole days outside the requested dates before the
                // exact overlap check on each block.
                if (date < start_interval.Date || date > end_interval.Date) continue;
                foreach (var (hour_num, vhour_blocks) in vgrid_day.Blocks)
                {
                    foreach (var (_, vblock) in vhour_blocks)
                    {
                        if (!ApiUserDtoConfigHelper.IsAllowedBlock(user, vblock))
                            continue;
                        // The blocks have already been filtered by the user's allowed blocks, and
                        // here they are also checked against the exact time range.
                        if (!IsBlockInInterval(date, hour_num, vblock, start_interval, end_interval))
                            continue;
                        // The id encodes date, hour, block type and per-type position, and
                        // CompareCaches builds the same id, so notifications refer to the ids
                        // returned here.
                        var block_id = BlockInfoHelper.ConstructBlockId(date, hour_num, vblock.Type.ToEnum<BlockMediaType>(), vblock.Position);
                        block_infos.AddLast(new BlockInfo
                        {
                            Id = block_id,
                            Name = vblock.Name,
                            Type = (BlockMediaType) vblock.Type,
                            StartDateTime = date.Date + TimeSpan.FromHours(hour_num) + vblock.BeginTimeInClock,
                            FullTimeMs = vblock.FullTimeMs,
                            FreeTimeMs = vblock.FullTimeMs - vblock.GetUsedTimeMs(schedule_id),
                            FixedStartTime = vblock.FixedStartTime
                        });
                    }
                }
            }
            // The sort runs lazily over the linked list each time the result is enumerated.
            return block_infos.OrderBy(x => x.Id);
        }

        /// <summary>
        /// Время блока является в рамках запрашиваемых дат
        /// </summary>
        private bool IsBlockInInterval(DateTime date, int hour_num, VirtualBlock virtual_block, DateTime start_interval, DateTime end_interval)
        {
            // Example: date 2 hour 10 with BeginTimeInClock 00:20:00 and FullTimeMs 60000 gives
            // the block 10:20:00–10:21:00 on that date.
            var block_start_time = date.Date + TimeSpan.FromHours(hour_num) + virtual_block.BeginTimeInClock;
            var block_end_time = block_start_time + TimeSpan.FromMilliseconds(virtual_block.FullTimeMs);
            // A strict overlap test: in the example, an interval that starts exactly at 10:21:00
            // does not include the block, and neither does one that ends exactly at 10:20:00.
            return block_end_time > start_interval && block_start_time < end_interval;
        }

        #region RebuildCacheAsync

        /// <summary>
        /// The comparison needs the old map, so it runs before the swap. The notification is
        /// published only after the new map is in place.
        /// </summary>
        private async Task RebuildCacheAsync(SqlConnection connection)
        {
            using var rebuild_stopwatch = new DebugStopwatch("RebuildCacheAsync time - {0}");
            using var build_stopwatch = new DebugStopwatch("RebuildCacheAsync.BuildNewCacheAsync time - {0}");
            var new_cache = await BuildNewCacheAsync(connection, _gridsCache);
            build_stopwatch.Dispose();
            using (var compare_stopwatch = new DebugStopwatch("RebuildCacheAsync.CompareCaches time - {0}"))
            {
                // On the first run the old map is empty, so nothing is reported and no
                // notification is sent.
                CompareCaches(_cache, new_cache,
                    out var changed_networks_with_changed_dates,
                    out var changed_schedules_with_block_ids);
                compare_stopwatch.Dispose();
                _cache = new_cache;
                // Publishes nothing when neither a grid day nor any schedule's free time changed.
                if (!changed_networks_with_changed_dates.Any() &&
                    !changed_schedules_with_block_ids.Any())
                    return;
                var notification = new VirtualGridUpdatedNotification(changed_networks_with_changed_dates, changed_schedules_with_block_ids);
                _mediator.Publish(notification);
            }
        }

        /// <summary>
        /// Перестроение кеша без данных о занятости эфира
        /// </summary>
        protected virtual async Task<IReadOnlyDictionary<int, VirtualNetwork>> BuildNewCacheAsync(
            SqlConnection connection, GridsFullCache grids_cache)
        {
            // The window is 180 days before today to 365 days after, both inclusive. Used time is
            // not loaded, so every block's free time equals its full time.
            var network_infos = await ApiUserDataProvider.GetUsedNetworksAsync(connection);
            var all_grids = await grids_cache.CheckAndGetGridsAsync(connection);
            var start_date = DateTime.Now.Date - TimeSpan.FromDays(180);
            var end_date = DateTime.Now.Date + TimeSpan.FromDays(365);
            return BuildVirtualGrid(network_infos, all_grids, start_date, end_date);
        }

        /// <summary>
        /// Creates one VirtualDay for every date from date_start to date_end inclusive, stepping
        /// one day at a time. A 180-day back, 365-day ahead window gives 546 days.
        /// </summary>
        protected static Dictionary<int, VirtualNetwork> BuildVirtualGrid(List<ApiUserDataProvider.NetworkInfo> network_infos, IReadOnlyList<GridDto> all_grids,
            DateTime date_start, DateTime date_end)
        {
            var virtual_networks = new Dictionary<int, VirtualNetwork>();
            foreach (var network_info in network_infos)
            {
                var network_id = network_info.Id;
                var network = new VirtualNetwork();
                // Networks without any grid are skipped entirely, so they get no entry in the
                // result.
                var network_grids = all_grids.Where(x => x.NetworkId == network_info.Id).ToList();
                if (!network_grids.Any()) continue;

                // The network-level timestamp is the most recent LastChanged of all the network's
                // grids.
                network.GridLastChanged = network_grids.Max(x => x.LastChanged);
                for (var date = date_start; date <= date_end; date += TimeSpan.FromDays(1))
                {
                    var day = new VirtualDay();
                    network.DayBlocks.Add(date, day);
                    // Days with no grid day still get a VirtualDay, with null GridId and
                    // GridLastChanged and no blocks. CompareCaches then sees a change when a grid
                    // later appears for that day.
                    var grid_day = GridHelper.GetGridDayByDate(network_grids, network_id, date, out var grid);
                    day.GridId = grid?.Id;
                    day.GridLastChanged = grid?.LastChanged;
                    if (grid_day == null) continue;
                    //hour_number - от 0 до 23 - номер часа сетки
                    foreach (var clock_pos in grid_day.GridClockPos)
                    {
                        // Grid blocks without a play block are dropped, and the rest are ordered
                        // by start time so that block numbers and per-type positions follow the
                        // order of airing.
                        var hour_blocks = clock_pos.GridClock.GridBlocks
                            .Where(x => x.PlayBlock != null)
                            .OrderBy(x => x.PlayBlock.BeginTime).ToList();
                        // Counts the blocks of each type seen so far in this hour, to give the
                        // repeated blocks of a type the positions 1, 2 and so on.
                        var types_counter = new Dictionary<int, int>();
                        //Индекс блока в часе
                        foreach (var current_block in hour_blocks)
                        {
                            //индекс блока данного типа: Если выше 0 - то номер повторного блока
                            var block_type_position = types_counter.ContainsKey(current_block.PlayBlock.Type)
                                ? types_counter[current_block.PlayBlock.Type] + 1
                                : 0;
                            types_counter[current_block.PlayBlock.Type] = block_type_position;
                            // The block number is the 1-based index in the sorted hour list.
                            // Example: types A, B, A get block numbers 1, 2, 3 and positions 0, 0,
                            // 1.
                            day.AddBlock(clock_pos.HourNum, hour_blocks.IndexOf(current_block) + 1, new VirtualBlock
                            {
                                PlayBlockId = current_block.PlayBlockId,
                                Name = current_block.PlayBlock.Name,
                                Type = current_block.PlayBlock.Type,
                                Position = block_type_position,
                                FullTimeMs = current_block.PlayBlock.Duration,
                                BeginTimeInClock = TimeSpan.FromMilliseconds(current_block.PlayBlock.BeginTime),
                                FixedStartTime = current_block.PlayBlock.FixedStartTime
                            });
                        }
                    }
                }

                virtual_networks[network_id] = network;
            }

            return virtual_networks;
        }

        /// <summary>
        /// Reports two kinds of change: dates whose grid or grid version differs, per network, and
        /// blocks whose free time differs, per schedule. Anything present only in the old or only
        /// in the new map is not reported.
        /// </summary>
        private static void CompareCaches(
            IReadOnlyDictionary<int, VirtualNetwork> old_cache,
            IReadOnlyDictionary<int, VirtualNetwork> new_cache,
            out Dictionary<int, List<DateTime>> changed_networks_with_changed_dates,
            out Dictionary<int, List<BlockFreeTimeInfo>> changed_schedules_with_block_ids)
        {
            changed_networks_with_changed_dates = new Dictionary<int, List<DateTime>>();
            changed_schedules_with_block_ids = new Dictionary<int, List<BlockFreeTimeInfo>>();
            foreach (var (network_id, new_network) in new_cache)
            {
                // Networks new to the cache are skipped, as are, implicitly, networks that were
                // dropped from it.
                if (!old_cache.TryGetValue(network_id, out var old_network))
                    continue;
                
                foreach (var (new_date, new_day) in new_network.DayBlocks)
                {
                    // Dates missing from the old map, such as the new day at the end of a shifted
                    // window, are skipped.
                    if (!old_network.DayBlocks.TryGetValue(new_date, out var old_day))
                        continue;
                    //Если месяц обновлен, то все сниппеты сетки отправляем на обновление.
                    if (old_day.GridId != new_day.GridId ||
                        old_day.GridLastChanged != new_day.GridLastChanged)
                    {
                        // A changed date is reported once for its network, and its blocks are not
                        // compared, so no free-time entries come from that date.
                        changed_networks_with_changed_dates
                            .GetOrAdd(network_id, () => new List<DateTime>())
                            .Add(new_date);
                        //Нет смысла дальше смотреть изменения дня по блокам
                        //Сниппет перерисуется полностью
                        continue;
                    }

                    //если сетка не изменилась, то проверяем каждый блок и время в нем
                    foreach (var (hour_num, new_day_hour_blocks) in new_day.Blocks)
                    {
                        // Hours and blocks are matched by hour number and block number, so a block
                        // that moved to a new number in an unchanged grid is not compared.
                        if (!old_day.Blocks.TryGetValue(hour_num, out var old_day_hour_blocks))
                            continue;
                        
                        foreach (var (block_number, new_block) in new_day_hour_blocks)
                        {
                            if (!old_day_hour_blocks.TryGetValue(block_number, out var old_block))
                                continue;
                            // The id is built at most once per block, and only when some
                            // schedule's free time in it changed.
                            string block_id = null;
                            // Schedules booked in either block are compared, a missing booking
                            // counting as 0 used time, so a schedule that gets its first booking, or
                            // loses its last one, is reported too.
                            foreach (var schedule_id in new_block.ScheduleBlocks.Keys.Union(old_block.ScheduleBlocks.Keys))
                            {
                                // Free time also depends on FullTimeMs, so a change in duration is
                                // reported even when used time stayed the same.
                                var old_free_time_ms = old_block.FullTimeMs - old_block.GetUsedTimeMs(schedule_id);
                                var new_free_time_ms = new_block.FullTimeMs - new_block.GetUsedTimeMs(schedule_id);
                                if (old_free_time_ms == new_free_time_ms)
                                    continue;
                                //есть изменения во времени
                                block_id ??= BlockInfoHelper.ConstructBlockId(new_date, hour_num,
                                    new_block.Type.ToEnum<BlockMediaType>(), new_block.Position);
                                // Each entry carries the new free time. Example: full 120000 ms,
                                // used 30000 before and 60000 after gives 60000 ms for that
                                // schedule.
                                changed_schedules_with_block_ids.GetOrAdd(schedule_id,
                                        () => new List<BlockFreeTimeInfo>())
                                    .Add(new BlockFreeTimeInfo(block_id, new_block.PlayBlockId, new_block.Type,
                                        new_free_time_ms));
                            }  
                        }
                    }             
                }       
            }
        }

        #endregion
    }

    /// <summary>
    /// The same cache, but every block also carries each schedule's used time, so the free time
    /// from GetBlockInfo and the change notifications reflect bookings.
    /// </summary>
    public class VirtualGridWithUsedTimeCache : VirtualGridCache
    {
        public VirtualGridWithUsedTimeCache(ApiServiceConfig config, IMediator mediator, GridsFullCache grids_cache) : base(config, mediator, grids_cache)
        {
        }

        /// <summary>
        /// Перестроение кеша с данными о занятости эфира
        /// </summary>
        protected override async Task<IReadOnlyDictionary<int, VirtualNetwork>> BuildNewCacheAsync(
            SqlConnection connection, GridsFullCache grids_cache)
        {
            var network_infos = await ApiUserDataProvider.GetUsedNetworksAsync(connection);
            var all_grids = await grids_cache.CheckAndGetGridsAsync(connection);
            // The window starts today, with no past days, and runs to 365 days ahead inclusive,
            // which is 366 days.
            var start_date = DateTime.Now.Date;
            var end_date = start_date + TimeSpan.FromDays(365);
            // Used time is added to the freshly built map before it is returned, so it is complete
            // before RebuildCacheAsync compares and publishes it.
            var result = BuildVirtualGrid(network_infos, all_grids, start_date, end_date);
            //content load
            await UpdateBlockUsedTime(connection, network_infos, start_date, end_date, result);
            return result;
        }

        /// <summary>
        /// Adds runtime records to the matching blocks of the map built by BuildVirtualGrid,
        /// changing only that map.
        /// </summary>
        private static async Task UpdateBlockUsedTime(SqlConnection connection, 
            List<ApiUserDataProvider.NetworkInfo> network_infos, DateTime date_start, DateTime date_end, 
            Dictionary<int, VirtualNetwork> virtual_networks)
        {
            // Schedule ids are merged across all networks and de-duplicated, so all runtimes are
            // read in a single query over the whole window.
            var schedule_ids = network_infos.SelectMany(x => x.ScheduleIds).Distinct().ToList();
            var runtimes_collection = await MpPosRuntimeProvider.ReadMpPosRuntimeAsync(connection, schedule_ids, date_start, date_end);
            // Runtimes are grouped by network and then by date to reach the right VirtualDay.
            foreach (IGrouping<int, MpPosRuntimeDto> networkRuntimes in runtimes_collection.GroupBy(x => x.NetworkId))
            {
                // Runtimes for networks without a cached grid are ignored.
                if (!virtual_networks.TryGetValue(networkRuntimes.Key, out var virtual_network))
                    continue;
                foreach (var date_runtimes in networkRuntimes.GroupBy(x => x.Date))
                {
                    // The date must equal a DayBlocks key exactly, and those keys are midnight
                    // dates inside the window.
                    if (!virtual_network.DayBlocks.TryGetValue(date_runtimes.Key, out var virtual_day))
                        continue;
                    foreach (var runtime in date_runtimes)
                    {
                        // The result of AddUsedTime is ignored, so runtimes whose hour or block
                        // type and position are not in the grid add no used time.
                        virtual_day.AddUsedTime(runtime.Hour, runtime.BlockType, 
                            runtime.BlockTypePosition, runtime.ScheduleId, runtime.SpotRuntime);
                    }
                }
            }
        }
    }
}
