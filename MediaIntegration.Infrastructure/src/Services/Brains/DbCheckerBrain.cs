/*
 * Runs a fixed set of database checkers over a shared SQL connection: each is initialised once,
 * then they are polled repeatedly on a timer. DbCheckerBrainConfig gathers the checkers from
 * dependency injection into one ordered list. DbCheckerBrain walks that list in order, first in
 * InitAsync and then on every timer tick. InitAsync must be called to start the timer. Each pass
 * restarts the timer only after it finishes, so passes never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Threading.Tasks;
using CommonUtils.Common.MetricCollectors;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Services.Brains;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.Services.Notifiers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using timer = System.Timers.Timer;

namespace MediaIntegration.Infrastructure.Services.Brains
{
    public class DbCheckerBrainConfig
    {
        public DbCheckerBrainConfig(
            ApiServiceConfig api_config,
            IDbTableRowChangeChecker db_table_row_change_checker,
            VirtualGridCache virtual_grid_cache,
            VirtualGridWithUsedTimeCache virtual_grid_with_used_time_cache,
            ApiUserConfigChangeTracker api_user_config_change_tracker,
            MediaItemChangeTracker media_item_change_tracker,
            MediaPlanChangeTracker media_plan_change_tracker,
            MediaPlanToPlayerChangeTracker media_plan_to_player_change_tracker,
            MediaPlanToPlayerProfileChangeTracker media_plan_to_player_profile_change_tracker,
            PlayerChangeTracker player_change_tracker,
            PlayerStateChangeTracker player_state_change_tracker,
            MediaPlanReserveReset media_plan_reserved_status_checker,
            NightBackgroundService night_background_service,
            TrackableCacheUpdater trackable_cache_updater)
        {
            ApiConfig = api_config;
            // The order of this list is the order in which the checkers are initialised and
            // updated on each pass.
            var list = new List<IDbChecker>
            {
                db_table_row_change_checker,
                virtual_grid_cache,
                virtual_grid_with_used_time_cache,
                api_user_config_change_tracker,
                media_item_change_tracker,
                media_plan_change_tracker,
                media_plan_to_player_change_tracker,
                media_plan_to_player_profile_change_tracker,
                player_change_tracker,
                player_state_change_tracker,
                media_plan_reserved_status_checker,
                night_background_service,
                trackable_cache_updater,
            };
            DbCheckers = list;
        }

        public ApiServiceConfig ApiConfig { get; }

        public IReadOnlyList<IDbChecker> DbCheckers { get; }
    }

    public class DbCheckerBrain : IDbCheckerBrain
    {
        private readonly ApiServiceConfig _config;
        private readonly IReadOnlyList<IDbChecker> _dbCheckers;
        private readonly ILogger<DbCheckerBrain> _logger;
        /// <summary>
        /// With AutoReset off, the timer fires once per Start, and the next pass is scheduled from
        /// ProcessAsync's finally block.
        /// </summary>
        private readonly timer _timer;
        /// <summary>
        /// Counts completed passes. It starts at 0, so every checker runs on the first pass.
        /// </summary>
        private ulong _counter;

        public DbCheckerBrain(DbCheckerBrainConfig config, ILogger<DbCheckerBrain> logger)
        {
            _config = config.ApiConfig;
            _dbCheckers = config.DbCheckers;
            _logger = logger;
            var timer_interval = config.ApiConfig.CacheUpdateOptions.DefaultTimerInterval;
            _timer = new timer(timer_interval) {AutoReset = false};
            // Task.Run moves the whole pass onto the thread pool. Exceptions inside a checker are
            // caught in ProcessAsync.
            _timer.Elapsed += (sender, args) => Task.Run(ProcessAsync);
        }

        public async Task InitAsync()
        {
            var stat = new StringBuilder("DbCheckerBrain init STAT:");
            try
            {
                // This callback runs when the method scope ends, after every per-checker scope
                // inside the loop has closed, so stat holds every checker's timing line by then.
                using var _ = new InvokeOnDispose(t =>
                    _logger.LogDebug($"{Environment.NewLine}DbCheckerBrain init ENDED. Time - {t.TotalMilliseconds} ms{Environment.NewLine}{stat}"));

                await using var connection = new SqlConnection(_config.PelrodexConnectionString);
                // One failing checker is logged and skipped, so the remaining checkers still
                // initialise.
                foreach (var db_checker in _dbCheckers)
                try
                {
                    using var __ = new InvokeOnDispose(t => stat.AppendLine($" - dbChecker '{db_checker.DbCheckerName}' - {t.TotalMilliseconds} ms"));
                    await db_checker.InitAsync(connection);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to init " + db_checker.DbCheckerName);
                }
            }
            finally
            {
                // The timer starts even if init throws, so polling begins regardless of init
                // errors.
                _timer.Start();
            }
        }

        private async Task ProcessAsync()
        {
            try
            {
                // Both pass-level reports close after the loop's per-checker scopes, so the debug
                // report sees the complete stat text.
                using var _ = new InvokeOnDisposeIfLongerThan(t => _logger.LogInformation($"DbCheckerBrain process updates ENDED. Time - {t.TotalMilliseconds} ms"), 5000);
                var stat = new StringBuilder("DbCheckerBrain UPDATE STAT:");
                using var __ = new InvokeOnDisposeIfLongerThan(t => _logger.LogDebug($"{Environment.NewLine}DbCheckerBrain process updates ENDED. Time - {t.TotalMilliseconds} ms{Environment.NewLine}{stat}"), 5000);

                await using var connection = new SqlConnection(_config.PelrodexConnectionString);

                // A checker runs only on passes whose count is a multiple of its
                // UpdateIntervalMagnifier. For example, a magnifier of 3 runs on passes 0, 3, 6,
                // while 1 runs every pass.
                foreach (var db_checker in _dbCheckers.Where(x => _counter % (ulong) x.UpdateIntervalMagnifier == 0))
                {
                    try
                    {
                        using var ___ = new InvokeOnDispose(t => stat.AppendLine($" - dbChecker '{db_checker.DbCheckerName}' - {t.TotalMilliseconds} ms"));
                        using var ____ = new InvokeOnDisposeIfLongerThan(t => _logger.LogWarning($"Update time '{db_checker.DbCheckerName}' - {t.TotalMilliseconds} ms"), 5000);
                        await db_checker.UpdateAsync(connection);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Failed to update " + db_checker.DbCheckerName);
                    }
                }
            }
            finally
            {
                // Incrementing here, even after an exception, keeps the modulo schedule advancing.
                // Restarting last means the next interval counts from the end of this pass.
                _counter++;
                _timer.Start();
            }
        }
    }

    public static class DbCheckerBrainInjectExtensions
    {
        public static void AddDbCheckerBrain(this IServiceCollection services)
        {
            // The config's constructor takes every tracker, so each of them must also be
            // registered with the container for it to resolve. Both are singletons, so there is
            // one timer and one counter per container.
            services.AddSingleton<DbCheckerBrainConfig>();
            services.AddSingleton<IDbCheckerBrain, DbCheckerBrain>();
        }
    }
}
