/*
 * Holds the integration API's tunable settings for JSON: a days limit, a reserve interval limit
 * and a set of media plan permissions. Only members tagged JsonProperty are read or written, so
 * the public constants never appear in the payload. Defaults come from private constants: 180 for
 * DaysLimit and 24 for ReserveIntervalLimit. A fresh Permissions object grants every status in
 * each of its permissions.
 */
using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaIntegration.Domain.ApiModels.Configs
{
    [JsonObject(MemberSerialization.OptIn)]
    public class IntegrationApiConfig
    {
        /// <summary>
        /// Upper bound for ReserveIntervalLimit. Nothing in this class checks the bound, so the
        /// code that reads the setting must compare against it.
        /// </summary>
        public const int MAX_RESERVE_INTERVAL_LIMIT = 72;

        private const int DEFAULT_RESERVE_INTERVAL_LIMIT = 24;

        [JsonProperty(PropertyName = "daysLimit")]
        public int DaysLimit { get; set; } = DEFAULT_DAYS_LIMIT;

        [JsonProperty(PropertyName = "reserveIntervalLimit")]
        public int ReserveIntervalLimit { get; set; } = DEFAULT_RESERVE_INTERVAL_LIMIT;

        [JsonProperty(PropertyName = "permissions")]
        public Permissions Permissions { get; set; } = new Permissions();

        /// <summary>
        /// Upper bound for DaysLimit. Like the reserve limit, it is not applied by the property
        /// setter.
        /// </summary>
        public const int MAX_DAYS_LIMIT = 365;

        private const int DEFAULT_DAYS_LIMIT = 180;
        public const int MAX_MEDIA_ITEM_DURATION_MS = 60 * 60 * 1000; // One hour in milliseconds
        public const int MIN_LENGTH_STRING_FILTER = 3;
        /// <summary>
        /// The character that IntegrationApiConfig defines as the delimiter for a player profile's
        /// PathToRootId.
        /// </summary>
        public const char PLAYER_PROFILE_PATH_TO_ROOT_ID_DELIMITER = '/';
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class Permissions
    {
        /// <summary>
        /// Each single permission and each entry of the status map starts with all seven flags set.
        /// The map gets one key per MediaPlanStatus value. With default Newtonsoft settings the
        /// existing map is reused while populating, so statuses left out of the JSON keep full
        /// permissions.
        /// </summary>
        public Permissions()
        {
            CreateMediaPlan = GetAllMediaPlanPermissions();
            ModifyMediaPlan = GetAllMediaPlanPermissions();
            ModifyMediaPlanSpots = GetAllMediaPlanPermissions();
            ChangeMediaPlanStatusMap = Enum
                .GetValues(typeof(MediaPlanStatus))
                .Cast<MediaPlanStatus>()
                .ToDictionary(x => x, _ => GetAllMediaPlanPermissions());
        }

        /// <summary>
        /// None (0) is left out, and the other seven flags combine to 2+4+8+16+32+64+128 = 254.
        /// </summary>
        private static MediaPlanPermission GetAllMediaPlanPermissions()
        {
            return MediaPlanPermission.New
                   | MediaPlanPermission.Agreed
                   | MediaPlanPermission.Reserved
                   | MediaPlanPermission.Approved
                   | MediaPlanPermission.OnAir
                   | MediaPlanPermission.Blocked
                   | MediaPlanPermission.Closed;
        }

        [JsonProperty(PropertyName = "createMediaPlan")]
        public MediaPlanPermission CreateMediaPlan { get; set; }

        [JsonProperty(PropertyName = "modifyMediaPlan")]
        public MediaPlanPermission ModifyMediaPlan { get; set; }

        [JsonProperty(PropertyName = "modifyMediaPlanSpots")]
        public MediaPlanPermission ModifyMediaPlanSpots { get; set; }

        [JsonProperty(PropertyName = "changeMediaPlanStatusMap")]
        public Dictionary<MediaPlanStatus, MediaPlanPermission> ChangeMediaPlanStatusMap { get; set; }
    }
}
