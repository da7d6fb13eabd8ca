/*
 * One day of a grid, also exposed through ITemplateDay, with optional weekday, month, month-day
 * and week fields and the clock positions scheduled on it.
 */
using CommonUtils.Models;
using SelneVia.Models;
using System.Collections.Generic;

namespace MediaIntegration.Application.DtoModels.Grids
{
    public class GridDayDto:BaseTrackableDtoModel, ITemplateDay
    {
        public int GridId { get; set; }
        public int? WeekDay { get; set; }
        public int? MonthNum { get; set; }
        public int? MonthDay { get; set; }
        public int? Week { get; set; }

        /// <summary>
        /// Compared by index in GridCompareHelper, so two days with the same positions in another
        /// order count as different.
        /// </summary>
        public virtual IList<GridClockPosDto> GridClockPos { get; set; }
        public virtual GridDto Grid { get; set; }
    }
}
