/*
 * Top of the grid tree: a named grid with optional begin date, schedule and network, a LastChanged
 * stamp and its days, which in turn hold clock positions, clocks and blocks.
 */
using CommonUtils.Models;
using System;
using System.Collections.Generic;

namespace MediaIntegration.Application.DtoModels.Grids
{
    public class GridDto : BaseTrackableDtoModel
    {
        public DateTime? BeginDate { get; set; }
        public string Name { get; set; }
        public int? ScheduleId { get; set; }
        public int? NetworkId { get; set; }
        public DateTime LastChanged { get; set; }

        public virtual IList<GridDayDto> GridDays { get; set; }

        public virtual NetworkDto Network { get; set; }
    }
}
