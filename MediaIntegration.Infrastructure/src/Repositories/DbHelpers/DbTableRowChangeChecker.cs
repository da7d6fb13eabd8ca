/*
 * Tracks which registered database tables have changed by polling each table's row count and
 * maximum stamp. RegisterDependentTables seeds a zero state for each table. Each UpdateAsync call
 * raises a shared round counter, queries every registered table and stores a new state stamped
 * with that round only where the count or stamp moved; InitAsync is simply the first such call.
 * GetDependentTablesMaxChanged returns the latest round across a set of tables, so a value higher
 * than one read earlier means one of those tables changed in between.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Logger;
using MediaIntegration.Domain.Enums;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Services.Brains;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace MediaIntegration.Infrastructure.Repositories.DbHelpers
{
    public sealed class DbTableRowChangeChecker: IDbTableRowChangeChecker, IDbChecker
    {
        private readonly ILogger<DbTableRowChangeChecker> _logger;

        private readonly ConcurrentDictionary<PelrodexTable, TableState> _tableStates = new();
        
        private volatile uint _changeIndex = 0;

        private class TableState
        {
            public int ItemsCount { get; }
            public long MaxStamp { get; }
            public uint LastChanged { get; } // idk a better way to monitor changes

            /// <summary>
            /// On the first poll, a non-empty table differs from (0, 0) and records a change, while
            /// an empty table with no stamp keeps round 0.
            /// </summary>
            public TableState()
            {
                ItemsCount = 0;
                MaxStamp = 0;
                LastChanged = 0; // changeIndex is always greater
            }

            public TableState(int items_count, long max_stamp, uint last_changed)
            {
                ItemsCount = items_count;
                MaxStamp = max_stamp;
                LastChanged = last_changed;
            }
        }

        public string DbCheckerName { get; } = "DbTableRowChangeChecker";

        public int UpdateIntervalMagnifier { get; }

        public DbTableRowChangeChecker(ApiServiceConfig config, ILogger<DbTableRowChangeChecker> logger)
        {
            _logger = logger;
            UpdateIntervalMagnifier = config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier;
        }
        
        public Task InitAsync(SqlConnection connection)
        {
            return UpdateAsync(connection);
        }
        
        public async Task UpdateAsync(SqlConnection connection)
        {
            // The counter is raised before polling so every table changed in this pass shares the
            // new round. For example, 4 becomes 5, and a table that goes from 10 to 11 rows is
            // stored as (11, stamp, 5).
            _changeIndex++;

            var updated_state = new Dictionary<PelrodexTable, TableState>();
            
            foreach (var (table, state) in new Dictionary<PelrodexTable, TableState>(_tableStates)) // locking is slower
            {
                try
                {
                    var (row_count, max_stamp) = await GetTableRowCountAndMaxStamp(connection, table);
                    // Both values are compared because deleting one row and inserting another can
                    // keep the count the same while raising the stamp.
                    if (state.ItemsCount == row_count && state.MaxStamp == max_stamp) continue;

                    updated_state.Add(table, new TableState(row_count, max_stamp, _changeIndex));
                }
                catch (System.Exception e)
                {
                    // When a query fails, that table keeps its old state and old round, and the
                    // remaining tables are still polled.
                    _logger.ApiLog(LoggingEvents.ApplicationError, e, "Error updating table state: {table}", table);
                }
            }

            // after we get db data we lock for update
            foreach (var (table, table_state) in updated_state)
            {
                _tableStates.AddOrUpdate(table, table_state, (k, v) => table_state);
            }
        }

        /// <summary>
        /// Unregistered tables count as 0, so LastChanged values 3 and 7 plus an unknown table give
        /// 7. An empty sequence makes Max throw InvalidOperationException.
        /// </summary>
        public uint GetDependentTablesMaxChanged(IEnumerable<PelrodexTable> tables)
        {
            return tables.Select(table => _tableStates.TryGetValue(table, out var table_state) ?
                    table_state.LastChanged : 0)
                .Max();
        }
        
        /// <summary>
        /// The built query returns two results, the count and then the max stamp; a null stamp is
        /// read as 0.
        /// </summary>
        private static async Task<(int row_count, long max_stamp)> GetTableRowCountAndMaxStamp(IDbConnection connection, PelrodexTable table)
        {
            var query = PelrodexTableHelper.BuildSelectRowCountAndMaxStampQuery(table);
            using var multi_result = await connection.QueryMultipleAsync(query);
            var row_count = await multi_result.ReadFirstOrDefaultAsync<int>();
            var max_stamp = (await multi_result.ReadFirstOrDefaultAsync<long?>()) ?? 0;
            return (row_count, max_stamp);
        }

        public void RegisterDependentTables(IEnumerable<PelrodexTable> tables)
        {
            foreach (var table in tables)
            {
                // TryAdd leaves an existing state in place, so registering a table twice never
                // resets its change history.
                _tableStates.TryAdd(table, new TableState());
            }
        }
    }
}
