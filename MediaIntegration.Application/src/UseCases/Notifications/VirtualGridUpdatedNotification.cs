/*
 * Carries two change maps, each keyed by an int and holding lists, describing a virtual grid
 * update for MediatR notification handlers.
 */
using System;
using System.Collections.Generic;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediatR;

namespace MediaIntegration.Application.UseCases.Notifications
{
    public class VirtualGridUpdatedNotification : INotification
    {
        /// <summary>
        /// Both dictionaries are stored as passed, not copied, and null is accepted, so later
        /// changes made by the caller are seen by handlers.
        /// </summary>
        public Dictionary<int, List<DateTime>> ChangedNetworksWithChangedDates { get; }
        public Dictionary<int, List<BlockFreeTimeInfo>> ChangedSchedulesWithBlockIds { get; }

        public VirtualGridUpdatedNotification(
            Dictionary<int, List<DateTime>> changed_networks_with_changed_dates,
            Dictionary<int, List<BlockFreeTimeInfo>> changed_schedules_with_block_ids)
        {
            ChangedNetworksWithChangedDates = changed_networks_with_changed_dates;
            ChangedSchedulesWithBlockIds = changed_schedules_with_block_ids;
        }
    }
}
