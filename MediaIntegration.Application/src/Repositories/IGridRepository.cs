/*
 * Reads the grid hierarchy one level at a time: the grids of a network, then the days of a grid,
 * then the clock positions with blocks for a day.
 */
using MediaIntegration.Application.DtoModels.Grids;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    public interface IGridRepository
    {
        Task<IEnumerable<GridDto>> GetGridsAsync(int network_id);
        Task<IEnumerable<GridDayDto>> GetGridDaysAsync(int grid_id);
        Task<IEnumerable<GridClockPosDto>> GetDayClocksWithBlocksAsync(int grid_day_id);
    }
}
