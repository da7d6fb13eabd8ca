/*
 * Reads play history in three ways: telemetry items with no filter, every entry for an API client,
 * or the entries of one player between a start date and an end date.
 */
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Rp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    public interface IPlayHistoryRepository
    {
        Task<List<TelemetryPlayHistoryItemDto>> GetTelemetryPlayHistoryAsync();
        Task<IEnumerable<BasePlayHistoryDto>> GetPlayHistoryAsync(int api_client_id);

        Task<IEnumerable<PlayerPlayHistoryItemDto>> GetPlayHistoryByPlayerAsync(int api_client_id, int player_id, DateTime start_date, DateTime end_date);
    }
}
