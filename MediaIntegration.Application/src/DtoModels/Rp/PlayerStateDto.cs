/*
 * Holds a player's last sync time and full log upload time, each null until set, along with its
 * player.
 */
using System;
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Rp
{
    public class PlayerStateDto : BaseTrackableDtoModel
    {
        public int PlayerId { get; set; }

        public DateTime? LastSync { get; set; }

        public DateTime? FullLogUploadTime { get; set; }

        public PlayerDto Player { get; set; }
    }
}
