/*
 * Refreshes a set of trackable caches over a shared SqlConnection on each UpdateAsync call, acting
 * as a database checker. A pass counter decides which caches are due. A cache runs when it is
 * forced, or when the counter is a multiple of its interval magnifier. Each cache's duration is
 * appended to a stats text that is passed to a timed debug-log callback, and a slow cache triggers
 * its own warning callback. A failure in one cache is logged and the loop moves on to the next.
 */
using CommonUtils.Common.MetricCollectors;
using MediaIntegration.Application.Logger;
using MediaIntegration.Domain.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services.Brains
{
    public class TrackableCacheUpdater : IDbChecker
    {
        private readonly IEnumerable<ITrackableCache> _trackableCaches;

        private readonly ILogger _logger;

        /// <summary>
        /// Pass counter. It starts at 0, so the first pass selects every cache with a nonzero
        /// magnifier, and it advances in the finally block even when a pass throws.
        /// </summary>
        private ulong _counter;

        public string DbCheckerName => nameof(TrackableCacheUpdater);

        public int UpdateIntervalMagnifier => 1;

        public TrackableCacheUpdater(IEnumerable<ITrackableCache> trackable_caches, ILogger<TrackableCacheUpdater> logger)
        {
            _trackableCaches = trackable_caches;
            _logger = logger;
        }

        public Task InitAsync(SqlConnection connection) => Task.CompletedTask;

        public async Task UpdateAsync(SqlConnection connection)
        {
            try
            {
                // A cache with magnifier 3 is selected on passes 0, 3, 6 and so on. A cache with
                // magnifier 0 is selected only when ForceUpdateCache is set, and the zero check
                // keeps the modulo from dividing by zero.
                var actual_caches = _trackableCaches.Where(x => x.ForceUpdateCache || x.UpdateIntervalMagnifier != 0 && _counter % (ulong)x.UpdateIntervalMagnifier == 0);
                var stat = new StringBuilder().AppendLine().AppendLine($"{nameof(TrackableCacheUpdater)} update STAT:");
                using (new InvokeOnDisposeIfLongerThan(t => _logger.LogDebug(stat.ToString()), 5000))
                {
                    foreach (var cache in actual_caches)
                    {
                        try
                        {
                            using (new InvokeOnDispose(t => stat.AppendLine($" - cache '{cache.CacheName}' - {t.TotalMilliseconds} ms")))
                            using (new InvokeOnDisposeIfLongerThan(t => _logger.LogWarning($"Update time '{cache.CacheName}' - {t.TotalMilliseconds} ms"), 5000))
                            {
                                // The force flag is cleared before the update runs, so a forced
                                // update that throws is not retried until its magnifier schedule
                                // selects it.
                                cache.ForceUpdateCache = false;
                                await cache.UpdateCacheAsync(connection);
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.ApiLog(LoggingEvents.CacheUpdater, e, "Error updating cache: {cache}", cache);
                        }
                    }
                }
            }
            finally
            {
                _counter++;
            }
        }
    }
}
