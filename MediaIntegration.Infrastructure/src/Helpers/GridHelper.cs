using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels.Grids;
using MediaIntegration.Application.Repositories;
using SelneVia.Helpers;

namespace MediaIntegration.Infrastructure.Helpers
{
    public static class GridHelper
    {
        /// <summary>
        /// The day template that airs on the date: the network's grid in force on that date (the
        /// latest begin date not after it; a grid without a begin date is in force from the start)
        /// and, in it, the day of highest priority that matches the date. Null when there is none.
        /// </summary>
        public static GridDayDto GetGridDayByDate(IEnumerable<GridDto> grids, int network_id, DateTime date, out GridDto grid)
        {
            grid = GetGridByDate(grids, network_id, date);
            return grid?.GridDays == null ? null : GetPriorityDay(grid.GridDays, date);
        }

        public static async Task<GridDayDto> GetGridDayByDateAsync(IGridRepository grid_repository, int network_id, DateTime date)
        {
            var grid = GetGridByDate(await grid_repository.GetGridsAsync(network_id) ?? Enumerable.Empty<GridDto>(), network_id, date);
            if (grid == null)
                return null;

            var grid_days = await grid_repository.GetGridDaysAsync(grid.Id);
            return grid_days == null ? null : GetPriorityDay(grid_days, date);
        }

        private static GridDto GetGridByDate(IEnumerable<GridDto> grids, int network_id, DateTime date)
        {
            return grids
                .Where(x => x.NetworkId == network_id && (x.BeginDate == null || x.BeginDate.Value.Date <= date.Date))
                .OrderByDescending(x => x.BeginDate ?? DateTime.MinValue)
                .ThenByDescending(x => x.Id)
                .FirstOrDefault();
        }

        private static GridDayDto GetPriorityDay(IEnumerable<GridDayDto> grid_days, DateTime date)
        {
            return DayHelpers.GetPriorityDay(grid_days, date) as GridDayDto;
        }
    }
}
