/*
 * Serves play history straight from the database. The expanded API user cache is used only to
 * confirm the user exists and, for player history, to get its covenantee id. Each call creates a
 * fresh SqlConnection from the configured connection string, hands it to PlayHistoryQueryHelper
 * and disposes it asynchronously when done. A missing user or covenantee raises
 * PublicBusinessException before any connection is created. The telemetry read skips the user
 * check entirely.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;
using MediaIntegration.Infrastructure.Repositories.NoCacheRepositories.Helpers;

namespace MediaIntegration.Infrastructure.Repositories.NoCacheRepositories
{
    public class PlayHistoryNoCacheRepository: IPlayHistoryRepository
    {
        private readonly ApiServiceConfig _config;
        private readonly ApiUserExpandedCache _apiUserCache;

        public PlayHistoryNoCacheRepository(ApiServiceConfig config, ApiUserExpandedCache api_user_cache)
        {
            _config = config;
            _apiUserCache = api_user_cache;
        }
        
        public async Task<IEnumerable<BasePlayHistoryDto>> GetPlayHistoryAsync(int api_client_id)
        {
            // This lookup is only an existence check; the query itself filters by api_client_id
            // through attribute-value links.
            var api_user = await _apiUserCache.GetAsync(api_client_id);

            if (api_user is null)
            {
                throw new PublicBusinessException($"Api User with id: {api_client_id} not found");
            }

            await using var connection = new Microsoft.Data.SqlClient.SqlConnection(_config.PelrodexConnectionString);

            return await PlayHistoryQueryHelper.ReadPlayHistoryItemsAsync(connection, api_client_id);
        }

        public async Task<IEnumerable<PlayerPlayHistoryItemDto>> GetPlayHistoryByPlayerAsync(int api_client_id, int player_id, DateTime start_date, DateTime end_date)
        {
            var api_user = await _apiUserCache.GetAsync(api_client_id);

            if (api_user is null)
            {
                throw new PublicBusinessException($"Api User with id: {api_client_id} not found");
            }

            // CovenanteeId is nullable, and the player query filters media plans by it, so a user
            // without one is rejected before any query runs.
            var covenantee_id = api_user.CovenanteeId;

            if (!covenantee_id.HasValue)
            {
                throw new PublicBusinessException($"Covenantee for Api User with id {api_user.Id} not found");
            }

            await using var connection = new Microsoft.Data.SqlClient.SqlConnection(_config.PelrodexConnectionString);

            return await PlayHistoryQueryHelper.ReadPlayHistoryItemsAsync(connection, covenantee_id.Value, player_id, start_date, end_date);

        }

        /// <summary>
        /// There is no user argument or check here, so rows for all API users are returned
        /// together.
        /// </summary>
        public async Task<List<TelemetryPlayHistoryItemDto>> GetTelemetryPlayHistoryAsync()
        {
            await using var connection = new Microsoft.Data.SqlClient.SqlConnection(_config.PelrodexConnectionString);

            return await PlayHistoryQueryHelper.ReadPlayHistoryItemsAsync(connection);
        }
    }
}
