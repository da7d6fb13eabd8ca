using System.Collections.Generic;
using System.Linq;

using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Notificators {
    public partial class VirtualGridNotificationHandler {
        /// <summary>
        /// The changed blocks of the user's own schedules, limited to the blocks the user may use;
        /// schedules with no such block are left out.
        /// </summary>
        private static List<ScheduleFreeTimeInfo> GetFreeTimeInfos(VirtualGridUpdatedNotification grid_notification, ApiUserDto api_user) {
            var free_time_infos = new List<ScheduleFreeTimeInfo>();
            foreach (var schedule_id in api_user.ApiUserSchedules.Select(x => x.ScheduleId).Distinct()) {
                if (!grid_notification.ChangedSchedulesWithBlockIds.TryGetValue(schedule_id, out var block_infos))
                    continue;

                var allowed_block_infos = block_infos.Where(x => ApiUserDtoConfigHelper.IsAllowedBlock(api_user, x)).ToList();
                if (allowed_block_infos.Any())
                    free_time_infos.Add(new ScheduleFreeTimeInfo(schedule_id, allowed_block_infos));
            }

            return free_time_infos;
        }
    }
}
