/*
 * A named clock, optionally tied to a schedule and a network, holding its blocks and the
 * day-and-hour positions where it is placed.
 */
using CommonUtils.Models;
using System.Collections.Generic;

namespace MediaIntegration.Application.DtoModels.Grids
{
    public class GridClockDto : BaseTrackableDtoModel
    {
        public string Name { get; set; }
        public int? ScheduleId { get; set; }
        public int? NetworkId { get; set; }

        public virtual NetworkDto Network { get; set; }
        /// <summary>
        /// GridCompareHelper walks this list by index, so block order matters when clocks are
        /// compared.
        /// </summary>
        public virtual IList<GridBlockDto> GridBlocks { get; set; }
        public virtual IList<GridClockPosDto> GridClockPos { get; set; }
    }
}
