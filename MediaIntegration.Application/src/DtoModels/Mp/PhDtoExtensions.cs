/*
 * Maps the Cmd2 flag word to a media item status.
 */
using MediaIntegration.Domain.ApiModels.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public static class PhDtoExtensions
    {
        public const int PLCMD2_REJECTED_FROM_AIR = 0x00040000;
        public const int PLCMD2_READY_ON_AIR = 8;
        
        public static MediaItemStatus GetStatus(this PhDto ph)
        {
            return Cmd2ToStatus(ph.Cmd2);
        }
        
        /// <summary>
        /// The rejected bit wins over the ready bit: 8 gives Approved, 0x00040008 gives Declined,
        /// and null or 0 gives New.
        /// </summary>
        public static MediaItemStatus Cmd2ToStatus(int? cmd2)
        {
            if (cmd2 == null) return MediaItemStatus.New;
            if ((cmd2 & PLCMD2_REJECTED_FROM_AIR) != 0) return MediaItemStatus.Declined;
            if ((cmd2 & PLCMD2_READY_ON_AIR) == 0) return MediaItemStatus.New;
            return MediaItemStatus.Approved;
        }
    }
}
