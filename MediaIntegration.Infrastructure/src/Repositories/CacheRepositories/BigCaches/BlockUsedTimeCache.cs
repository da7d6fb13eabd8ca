/*
 * Keeps an in-memory total of used time per block and uses it to set a block's free time.
 * UpdateAsync reads runtime rows from the database over a window of days. It sums the runtimes
 * under an internal id built from block id, network id and schedule id, then swaps the whole
 * dictionary in one assignment. It then publishes a notification for blocks whose total changed.
 * UpdateBlockFreeTime reads whichever snapshot is current and subtracts its totals from each
 * block's full time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Extensions;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Domain.D2Models.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Helpers;
using MediaIntegration.Infrastructure.Services.Brains;
using MediatR;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches
{
    public class BlockUsedTimeCache : IDbChecker
    {
        private readonly IMediator _mediator;
        private readonly VirtualGridConfigProvider _configProvider;

        /// <summary>
        /// The reference is replaced whole and never mutated in place, so a reader holding it sees
        /// one consistent snapshot. Until the first update it is empty, and UpdateBlockFreeTime
        /// then changes nothing.
        /// </summary>
        private volatile IReadOnlyDictionary<string, BlockUsedTimeInfo> _cacheItems = new Dictionary<string, BlockUsedTimeInfo>();
        private class BlockUsedTimeInfo
        {
            public string BlockId { get; }
            public int ScheduleId { get; }
            public int UsedTime { get; set; }

            public BlockUsedTimeInfo(string block_id, int schedule_id, int used_time)
            {
                BlockId = block_id;
                ScheduleId = schedule_id;
                UsedTime = used_time;
            }
        }
        
        public BlockUsedTimeCache(ApiServiceConfig api_config, IMediator mediator, VirtualGridConfigProvider config_provider)
        {
            _mediator = mediator;
            _configProvider = config_provider;

            // For example, a default magnifier of 3 gives 6 here.
            UpdateIntervalMagnifier = api_config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier * 2;
        }
        
        public void UpdateBlockFreeTime(IEnumerable<BlockInfo> block_infos, int network_id, int schedule_id)
        {
            // Taken once so the loop keeps using one snapshot even if UpdateAsync swaps the field
            // mid-loop.
            var cache_items = _cacheItems;
            foreach (var block in block_infos)
            {
                var internal_block_id = BlockInfoHelper.ConstructInternalBlockFullId(block.Id, network_id, schedule_id);
                if (cache_items.TryGetValue(internal_block_id, out var cached_block))
                {
                    // For example, FullTimeMs 120000 and a cached UsedTime of 30000 give
                    // FreeTimeMs 90000. Blocks with no cached entry keep their existing
                    // FreeTimeMs.
                    block.FreeTimeMs = block.FullTimeMs - cached_block.UsedTime;
                }
            }
        }

        public string DbCheckerName => "BlockUsedTimeCache";
        /// <summary>
        /// Initialisation is the same full reload as a periodic update.
        /// </summary>
        public Task InitAsync(SqlConnection connection) => UpdateAsync(connection);

        public async Task UpdateAsync(SqlConnection connection)
        {
            var config = _configProvider.GetConfig();
            var start_shift = config.UsedTimeCalcStartDayShift;
            var end_shift = config.UsedTimeCalcEndDayShift;
            // With both shifts zero, no query runs and the previous snapshot stays in place.
            if (start_shift == 0 && end_shift == 0)
            {
                return;
            }

            var now = DateTime.Now;
            // The window reaches back by the used-time start shift and forward by the used-time end
            // shift, and both ends are truncated to whole days.
            var start_time = now - TimeSpan.FromDays(start_shift);
            // For example, with now at 10:00, a start shift of 1 and an end shift of 2, the query
            // runs from midnight yesterday to midnight of the day after tomorrow.
            var end_time = now + TimeSpan.FromDays(end_shift);

            var runtimes = await MpPosRuntimeProvider.ReadAllMpPosRuntimeAsync(connection, start_time.Date, end_time.Date);

            var cache_blocks = new Dictionary<string, BlockUsedTimeInfo>();
            foreach (var spot in runtimes)
            {
                // BlockMediaType.Undefined is passed as the fallback value for the type string.
                var block_type = spot.BlockType.ToEnum(BlockMediaType.Undefined);
                var block_id = BlockInfoHelper.ConstructBlockId(spot.Date, spot.Hour, block_type, spot.BlockNumber);
                var internal_block_id = BlockInfoHelper.ConstructInternalBlockFullId(block_id, spot.NetworkId, spot.ScheduleId);
                // Several rows with the same internal id add their runtimes into one entry.
                if (cache_blocks.ContainsKey(internal_block_id))
                {
                    cache_blocks[internal_block_id].UsedTime += spot.SpotRuntime;
                } else {
                    cache_blocks[internal_block_id] = new BlockUsedTimeInfo(block_id, spot.ScheduleId, spot.SpotRuntime);
                }
            }

            var changed_blocks = new List<BlockUsedTimeInfo>();
            foreach (var cache_block in cache_blocks)
            {
                // The field still holds the previous snapshot here. Only ids present in both
                // snapshots with different totals are reported, so new or vanished blocks raise no
                // notification.
                if (_cacheItems.ContainsKey(cache_block.Key) && _cacheItems[cache_block.Key].UsedTime != cache_block.Value.UsedTime)
                {
                    changed_blocks.Add(cache_block.Value);
                }
            }
            // The new snapshot is in place before the notification is published.
            _cacheItems = cache_blocks;
            SendNotifyChanges(changed_blocks);
        }

        public int UpdateIntervalMagnifier { get; }

        private void SendNotifyChanges(IReadOnlyCollection<BlockUsedTimeInfo> changed_blocks)
        {
            if (!changed_blocks.Any())
            {
                return;
            }

            // Each schedule id maps to its changed blocks, and the two middle constructor
            // arguments are always passed as -1.
            var changedBlocksGroupedByScheduleId = changed_blocks.GroupBy(x => x.ScheduleId)
                .ToDictionary(
                    x => x.Key, 
                    x => x.Select(info => new BlockFreeTimeInfo(info.BlockId, -1, -1, info.UsedTime)).ToList()
                );

            // Always sent empty, since this path reports block changes only.
            var changedDates = new Dictionary<int, List<DateTime>>();

            var notification = new VirtualGridUpdatedNotification(changedDates, changedBlocksGroupedByScheduleId);
            // Publish is not awaited, and nothing is sent when no mediator was injected.
            _mediator?.Publish(notification);
        }
    }
}
