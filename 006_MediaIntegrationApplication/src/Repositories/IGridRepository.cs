using MediaIntegration.Application.DtoModels.Grids;
using System.Collections;
using System.Collections.Generic;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Walks the broadcast grid from the top down: network, then grid, then day, then clock
    /// positions with their blocks.
    /// </summary>
    public interface IGridRepository
    {
        /// <summary>
        /// Returns a plain sequence despite the Async name, so results are produced synchronously.
        /// </summary>
        IEnumerable<GridDto> GetGridsAsync(int network_id);
        IEnumerable<GridDayDto> GetGridDaysAsync(int grid_id);
        IEnumerable<GridClockPosDto> GetDayClocksWithBlocksAsync(int grid_day_id);
    }
}
