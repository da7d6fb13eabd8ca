/*
 * Decides whether a caller may act on a media plan, given the plan's status and a Permissions
 * object. An allowed action gets an empty BusinessActionResult; a denied one gets a new result
 * carrying the deny message. Each check switches on the status: some statuses are always allowed,
 * some are always denied, and the rest look for the matching MediaPlanPermission bit in a flags
 * field of Permissions. Creating a plan, updating or deleting it, and editing its spots each read
 * their own field, so one caller can be allowed one action and denied another on the same status.
 * Status changes instead look up the current status in a map and test the bit of the target
 * status.
 */
using CommonUtils;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application
{
    public static class ActionValidator
    {
        /// <summary>
        /// Expression-bodied, so every access builds a new result and no deny instance is shared
        /// between calls.
        /// </summary>
        private static BusinessActionResult DenyResult =>
            new BusinessActionResult(DENY_MESSAGE, false);

        private const string DENY_MESSAGE = "Insufficient access rights to perform the request";

        /// <summary>
        /// New, Agreed and Reserved are open to every caller; Approved and OnAir need a flag in
        /// CreateMediaPlan; Blocked and Closed are always denied.
        /// </summary>
        public static BusinessActionResult CheckCreateMediaPlanPermission(MediaPlanStatus status,
            Permissions permissions)
        {
            // Only Approved and OnAir read permissions here, so a null permissions argument throws
            // NullReferenceException for those two statuses alone.
            switch (status)
            {
                case MediaPlanStatus.New:
                case MediaPlanStatus.Agreed:
                case MediaPlanStatus.Reserved:
                    return new BusinessActionResult();
                case MediaPlanStatus.Approved:
                    // Example: if CreateMediaPlan holds only the OnAir bit, an Approved plan is
                    // denied here while an OnAir plan passes below.
                    return permissions.CreateMediaPlan.HasFlag(MediaPlanPermission.Approved) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OnAir:
                    return permissions.CreateMediaPlan.HasFlag(MediaPlanPermission.OnAir) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Blocked:
                case MediaPlanStatus.Closed:
                    return DenyResult;
                default:
                    // Reached only for a value outside the named statuses, such as an integer cast
                    // to the enum; this method throws there, while the status-change check denies.
                    throw new System.ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// Serves both update and delete. New, Agreed and Reserved are always allowed. Every other
        /// status, Closed and Blocked included, needs its own bit in ModifyMediaPlan, whereas
        /// creation never allows Closed or Blocked.
        /// </summary>
        public static BusinessActionResult CheckUpdateDeleteMediaPlanPermission(MediaPlanStatus status,
            Permissions permissions)
        {
            switch (status)
            {
                case MediaPlanStatus.New:
                case MediaPlanStatus.Agreed:
                case MediaPlanStatus.Reserved:
                    return new BusinessActionResult();
                case MediaPlanStatus.Approved:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.Approved) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OnAir:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.OnAir) == false
                        ? DenyResult
                        : new BusinessActionResult();
                // Closed can be granted here through its flag, whereas creation and spot editing
                // deny it outright.
                case MediaPlanStatus.Closed:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.Closed) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Blocked:
                    return permissions.ModifyMediaPlan.HasFlag(MediaPlanPermission.Blocked) == false
                        ? DenyResult
                        : new BusinessActionResult();
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// Reserved also needs a flag here, so spot edits are stricter than plan edits; Closed is
        /// denied whatever the flags.
        /// </summary>
        public static BusinessActionResult CheckEditMediaPlanSpotsPermission(MediaPlanStatus status,
            Permissions permissions)
        {
            switch (status)
            {
                case MediaPlanStatus.New:
                case MediaPlanStatus.Agreed:
                    return new BusinessActionResult();
                case MediaPlanStatus.Reserved:
                    // Tests ModifyMediaPlanSpots rather than ModifyMediaPlan, so a caller allowed
                    // to modify a Reserved plan can still be denied spot edits on it.
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.Reserved) ==
                           false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Approved:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.Approved) ==
                           false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OnAir:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.OnAir) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Blocked:
                    return permissions.ModifyMediaPlanSpots.HasFlag(MediaPlanPermission.Blocked) ==
                           false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Closed:
                    return DenyResult;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(status), status, null);
            }
        }

        /// <summary>
        /// The entry in ChangeMediaPlanStatusMap for the current status holds, as flag bits, the
        /// target statuses a plan may move to from there.
        /// </summary>
        public static BusinessActionResult CheckChangeMediaPlanStatusPermissions(MediaPlanStatus current_status,
            MediaPlanStatus new_status, Permissions permissions)
        {
            // A current status with no entry denies every transition. Example: with the map
            // {Approved: OnAir | Closed}, Approved to OnAir passes, Approved to New is denied, and
            // any move out of New is denied because New has no entry.
            if (permissions.ChangeMediaPlanStatusMap.TryGetValue(current_status, out var permissions_value) == false)
            {
                return DenyResult;
            }

            // A move to the same status is not special-cased; it passes only if the current
            // status's entry includes that status's own bit.
            switch (new_status)
            {
                case MediaPlanStatus.New:
                    return permissions_value.HasFlag(MediaPlanPermission.New) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Agreed:
                    return permissions_value.HasFlag(MediaPlanPermission.Agreed) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Reserved:
                    return permissions_value.HasFlag(MediaPlanPermission.Reserved) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Approved:
                    return permissions_value.HasFlag(MediaPlanPermission.Approved) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.OnAir:
                    return permissions_value.HasFlag(MediaPlanPermission.OnAir) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Blocked:
                    return permissions_value.HasFlag(MediaPlanPermission.Blocked) == false
                        ? DenyResult
                        : new BusinessActionResult();
                case MediaPlanStatus.Closed:
                    return permissions_value.HasFlag(MediaPlanPermission.Closed) == false
                        ? DenyResult
                        : new BusinessActionResult();
                default:
                    // An unknown target status is denied rather than thrown, unlike the three
                    // single-status checks above.
                    return DenyResult;
            }
        }
    }
}
