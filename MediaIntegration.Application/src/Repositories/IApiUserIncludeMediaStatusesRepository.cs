/*
 * Returns an Any flag together with sets of new media plan statuses and new media item statuses
 * for each API user; because the value tuples compare by value, duplicate entries collapse.
 */
using System.Threading.Tasks;
using MediaIntegration.Domain.ApiModels.Enums;
using System.Collections.Generic;

namespace MediaIntegration.Application.Repositories
{
    public interface IApiUserIncludeMediaStatusesRepository
    {
        Task<(bool Any,
            HashSet<(int ApiUserID, int MpID, MediaPlanStatus MediaPlanStatus)> NewMediaPlanStatuses,
            HashSet<(int ApiUserID, int PhID, MediaItemStatus MediaItemStatus)> NewMediaItemStatuses)> TryGetNewMediaStatusesAsync();
    }
}
