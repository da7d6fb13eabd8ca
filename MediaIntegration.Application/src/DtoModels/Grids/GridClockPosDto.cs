/*
 * Places a clock in one hour slot of a grid day; DayId and ClockId are the keys and HourNum the
 * slot.
 */
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Grids
{
    public class GridClockPosDto : BaseTrackableDtoModel
    {
        public int DayId { get; set; }
        public int ClockId { get; set; }
        public int HourNum { get; set; }

        public virtual GridClockDto GridClock { get; set; }
        public virtual GridDayDto GridDay { get; set; }
    }
}
