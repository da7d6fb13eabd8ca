/*
 * Joins one grid clock to one play block: ClockId and PlayBlockId hold the keys, GridClock and
 * PlayBlock the loaded objects.
 */
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Grids
{
    public class GridBlockDto : BaseTrackableDtoModel
    {
        public int ClockId { get; set; }
        public int PlayBlockId { get; set; }

        public virtual GridClockDto GridClock { get; set; }
        public virtual PlayBlockDto PlayBlock { get; set; }
    }
}
