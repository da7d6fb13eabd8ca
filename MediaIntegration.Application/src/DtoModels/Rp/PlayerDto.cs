/*
 * Holds a player's schedule id, names, address, playback and sync settings and state, with its
 * links to media plans and player profiles in concurrent dictionaries keyed by int.
 */
using System;
using System.Collections.Concurrent;
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerDto : BaseTrackableDtoModel
    {
        public int? ScheduleId { get; set; }

        public string ExtName { get; set; }

        public string RemoteName { get; set; }

        public string IpAddress { get; set; }

        public bool PlaybackEnabled { get; set; }

        public bool SyncEnabled { get; set; }

        public int SyncPeriod { get; set; }

        public PlayerStateDto PlayerState { get; set; }

        /// <summary>
        /// This and FullLogUploadTime are read-only views through PlayerState and give null while
        /// PlayerState is null.
        /// </summary>
        public DateTime? LastSync => PlayerState?.LastSync;

        public DateTime? FullLogUploadTime => PlayerState?.FullLogUploadTime;

        /// <summary>
        /// Both link dictionaries start empty, so they are not null unless they are reassigned.
        /// </summary>
        public ConcurrentDictionary<int, PlayerToMediaPlanDto> PlayerToMediaPlans { get; set; } =
            new ConcurrentDictionary<int, PlayerToMediaPlanDto>();

        public ConcurrentDictionary<int, PlayerToPlayerProfileDto> PlayerToPlayerProfiles { get; set; } =
            new ConcurrentDictionary<int, PlayerToPlayerProfileDto>();
    }
}
