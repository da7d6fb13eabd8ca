/*
 * Resets media plans out of reserved status through a query helper on the SQL connection the
 * caller supplies, and times each run. Failures are logged, not rethrown, and initialization
 * performs one reset right away.
 */
using MediaIntegration.Application.Configs;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using CommonUtils.Common.MetricCollectors;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Logging;
using MediaIntegration.Application.Logger;
using MediaIntegration.Domain.Enums;

namespace MediaIntegration.Infrastructure.Services.Brains
{
    public class MediaPlanReserveReset : IDbChecker
    {
        private readonly ILogger<MediaPlanReserveReset> _logger;

        public string DbCheckerName => nameof(MediaPlanReserveReset);
        public int UpdateIntervalMagnifier { get; }

        public MediaPlanReserveReset(ApiServiceConfig config, ILogger<MediaPlanReserveReset> logger)
        {
            _logger = logger;
            // The default magnifier from config is scaled 150-fold, so a default of 2 gives 300.
            UpdateIntervalMagnifier = config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier * 150;
        }

        public async Task InitAsync(SqlConnection connection)
        {
            // Initialization runs the same reset as a regular update, so reserved plans are
            // cleared once at startup.
            await UpdateAsync(connection);
        }

        public async Task UpdateAsync(SqlConnection connection)
        {
            try
            {
                using (new DebugStopwatch("MediaPlan reset from Reserved status time - {0}"))
                {
                    await MediaPlanQueryHelper.ResetMediaPlansFromReserveAsync(connection);
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception keeps a failed reset from escaping UpdateAsync, and the
                // next update call simply tries again.
                _logger.ApiLog(LoggingEvents.ResetMediaPlanFromReserveCacheError, ex, "Error MediaPlan reset from Reserved status");
            }
        }
    }
}
