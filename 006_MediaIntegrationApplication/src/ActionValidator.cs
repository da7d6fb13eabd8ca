using CommonUtils;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application
{
    /// <summary>
    /// Maps a media plan status and the caller's permissions to allow or deny for each media plan
    /// action; statuses outside the enum throw rather than deny.
    /// </summary>
    public static class ActionValidator
    {
        /// <summary>
        /// A property, not a field, so each denial is a new result object and no caller can alter a
        /// shared one.
        /// </summary>
        private static BusinessActionResult DenyResult =>
            new BusinessActionResult(DENY_MESSAGE, false);

        private const string DENY_MESSAGE = "Insufficient access rights to perform the request";

        /// <summary>
        /// Draft, Controlled and Monitoring are open to every caller; Finished and Deleted need a
        /// flag in CreateMediaPlan; OutOfControl and DraftDeleted are always denied.
        /// </summary>
        public static BusinessActionResult CheckCreateMediaPlanPermission(MediaPlanStatus status,
            Permissions permissions)
        {
            switch (status)
            {
                case MediaPlanStatus.Draft:
                case MediaPlanStatus.Controlled:
                case MediaPlanStatus.Monitoring:
                    return new BusinessActionResult();
                case MediaPlanStatus.Finished:
                    // HasFlag is true only when every bit of the asked flag is set in the caller's
                    // value.
                    return permissions.CreateMediaPlan.HasFlag(MediaPlanPermission.FinishedMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Deleted:
                    return permissions.CreateMediaPlan.HasFlag(MediaPlanPermission.DeletedMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OutOfControl:
                case MediaPlanStatus.DraftDeleted:
                    return DenyResult;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// Unlike create, every status can be allowed here, each closed status by its own
        /// ModifyMediaPlan flag.
        /// </summary>
        public static BusinessActionResult CheckUpdateDeleteMediaPlanPermission(MediaPlanStatus status,
            Permissions permissions)
        {
            switch (status)
            {
                case MediaPlanStatus.Draft:
                case MediaPlanStatus.Controlled:
                case MediaPlanStatus.Monitoring:
                    return new BusinessActionResult();
                case MediaPlanStatus.Finished:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.FinishedMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Deleted:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.DeletedMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.DraftDeleted:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.DraftDeletedMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OutOfControl:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.OutOfControlMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// Monitoring also needs a flag here, so spot edits are stricter than plan edits;
        /// DraftDeleted is denied whatever the flags.
        /// </summary>
        public static BusinessActionResult CheckEditMediaPlanSpotsPermission(MediaPlanStatus status,
            Permissions permissions)
        {
            switch (status)
            {
                case MediaPlanStatus.Draft:
                case MediaPlanStatus.Controlled:
                    return new BusinessActionResult();
                case MediaPlanStatus.Monitoring:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.MonitoringMediaPlanAccess) ==
                           false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Finished:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.FinishedMediaPlanAccess) ==
                           false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Deleted:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.DeletedMediaPlanAccess) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OutOfControl:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.OutOfControlMediaPlanAccess) ==
                           false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.DraftDeleted:
                    return DenyResult;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// Rights depend on the pair of statuses: the map gives the target statuses allowed from
        /// the current status, and a missing current status denies all.
        /// </summary>
        public static BusinessActionResult CheckChangeMediaPlanStatusPermissions(MediaPlanStatus current_status,
            MediaPlanStatus new_status, Permissions permissions)
        {
            // A key absent from the map denies rather than throws, unlike the single-status
            // checks.
            if (permissions.ChangeMediaPlanStatusMap.TryGetValue(current_status, out var permissions_value) == false)
            {
                return DenyResult;
            }

            switch (new_status)
            {
                case MediaPlanStatus.Draft:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusDraft) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Controlled:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusControlled) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Monitoring:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusMonitoring) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Finished:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusFinished) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Deleted:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusDeleted) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OutOfControl:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusOutOfControl) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.DraftDeleted:
                    return permissions_value.HasFlag(MediaPlanPermission.SetStatusDeleteDraft) == false
                        ? DenyResult
                        : new BusinessActionResult();
                // An unknown target status is denied, not thrown as in the other checks.
                default:
                    return DenyResult;
            }
        }
    }
}
