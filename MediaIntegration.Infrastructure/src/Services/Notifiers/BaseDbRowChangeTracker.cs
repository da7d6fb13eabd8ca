/*
 * Keeps an in-memory snapshot of rows and refreshes it only when the change checker reports a
 * newer stamp for the registered tables. A subclass supplies the query and the diff. The first
 * update stores a baseline and sends nothing. Later updates diff the old snapshot against the new
 * one and publish the resulting notifications through MediatR.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Models;
using MediaIntegration.Application.Configs;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.Services.Brains;
using MediatR;
using Microsoft.Data.SqlClient;

#endregion

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public abstract class BaseDbRowChangeTracker<TRowItem> : IDbChecker where TRowItem : IBaseModel
    {
        private readonly IMediator _mediator;

        /// <summary>
        /// Текущее состояние таблицы
        /// </summary>
        private IReadOnlyList<TRowItem> _tableState;
        private readonly IDbTableRowChangeChecker _tableChangeChecker;
        /// <summary>
        /// Null until the first read completes, so the first UpdateAsync always reads.
        /// </summary>
        private uint? _lastTablesMaxChanged;

        private readonly IReadOnlyList<PelrodexTable> _dependentTables;

        public abstract string DbCheckerName { get; }

        protected abstract Task<IEnumerable<TRowItem>> ReadAllDbRowsAsync(SqlConnection connection);


        protected abstract Task<List<INotification>> FindChangedAndGenerateNotifications(SqlConnection connection,
            IReadOnlyList<TRowItem> old_db_state, IReadOnlyList<TRowItem> new_db_state);


        /// <summary>
        /// Во сколько раз следует увеличить период обновления информации из базы
        /// </summary>
        public int UpdateIntervalMagnifier { get; }

        protected BaseDbRowChangeTracker(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker,
            IMediator mediator, params PelrodexTable[] tables)
        {
            _mediator = mediator;
            _tableChangeChecker = table_change_checker;
            _dependentTables = tables;
            // Registration happens once, here, before any call to GetDependentTablesMaxChanged for
            // these tables.
            _tableChangeChecker.RegisterDependentTables(tables);
            UpdateIntervalMagnifier = config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier;
        }

        /// <summary>
        /// InitAsync is the same as UpdateAsync. Because _tableState is still null, the call only
        /// loads the baseline.
        /// </summary>
        public Task InitAsync(SqlConnection connection)
        {
            return UpdateAsync(connection);
        }

        public async Task UpdateAsync(SqlConnection connection)
        {
            var last_change_stamp = _tableChangeChecker.GetDependentTablesMaxChanged(_dependentTables);
            // With a stored stamp of 500, a current stamp of 500 skips the read, while 501
            // triggers it.
            if (_lastTablesMaxChanged.HasValue && _lastTablesMaxChanged.Value >= last_change_stamp)
                return;

            var old_db_state = _tableState;

            var new_data = await ReadAllDbRowsAsync(connection);
            // The stamp is kept only after a successful read, so a failed read is tried again on
            // the next update.
            _lastTablesMaxChanged = last_change_stamp;

            // The snapshot is stored sorted by Id as a list before it is diffed.
            _tableState = new_data.OrderBy(x => x.Id).ToList();

            if (old_db_state == null) return;

            var notifications = await FindChangedAndGenerateNotifications(connection, old_db_state, _tableState);

            // Each publish runs on the thread pool and is not awaited. UpdateAsync returns before
            // handlers finish, and handler exceptions do not reach the caller.
            foreach (var notification in notifications)
                Task.Run(() => _mediator.Publish(notification));
        }
    }
}
