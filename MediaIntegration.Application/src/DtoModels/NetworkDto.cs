/*
 * Holds a network's name and location with its grids and schedules; neither list is set up here,
 * so both start null.
 */
using System.Collections.Generic;
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Grids;

namespace MediaIntegration.Application.DtoModels
{
    public class NetworkDto : BaseTrackableDtoModel
    {
        public string Name { get; set; }

        public string Location { get; set; }

        public virtual IList<GridDto> Grids { get; set; }

        public virtual IList<ScheduleDto> Schedules { get; set; }
    }
}
