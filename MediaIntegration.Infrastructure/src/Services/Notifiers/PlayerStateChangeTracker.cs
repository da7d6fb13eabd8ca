/*
 * Turns player-state changes into per-API-user webhook notifications. The base tracker watches the
 * player-state table and supplies earlier and current row snapshots. Only rows whose player has an
 * API user are read. Rows where lastSync changed, or that appear with a lastSync value, are
 * grouped by API user. One notification is sent per user.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonUtils.Helpers.Collections;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediatR;
using Microsoft.Data.SqlClient;
using Dapper;
using CommonUtils.Extensions;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public class PlayerStateChangeTracker
        : BaseDbRowChangeTracker<PlayerStateRow>
    {
        public PlayerStateChangeTracker(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker,
            IMediator mediator)
            : base(config, table_change_checker, mediator, new[] {PelrodexTable.RpPlayerStates})
        {
        }

        protected override async Task<IEnumerable<PlayerStateRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {
            // Stamp is cast to BIGINT so it maps onto the row's numeric Stamp property. The join
            // supplies apiUserId, which lives on the players table.
            return await connection.QueryAsync<PlayerStateRow>(
                @"
                SELECT states.id, CAST(states.stamp as BIGINT) as Stamp, lastSync, playerId, apiUserId
                FROM dmdb_PlayerStates as states
                JOIN dmdb_Players as players ON players.id = states.playerId
                WHERE apiUserId IS NOT NULL;
            ");
        }

        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(
            SqlConnection connection,
            IReadOnlyList<PlayerStateRow> old_db_state,
            IReadOnlyList<PlayerStateRow> new_db_state)
        {
            // Groups changed player ids by API user id, so several players of one user end up in a
            // single event.
            var api_user_changes = new Dictionary<int, PlayersChangedEventParams>();

            ModelListComparer.Compare(old_db_state, new_db_state, PlayerStateRow.Comparer.Equals,
                (old_item, new_item) =>
                {
                    // Rows matched between snapshots count only if LastSync differs. Other column
                    // changes produce no notification.
                    if (new_item.LastSync == old_item.LastSync)
                        return;
                    api_user_changes.GetOrAdd(new_item.ApiUserId, i => new PlayersChangedEventParams())
                        .LastSyncChangedIds.Add(new_item.PlayerId);
                },
                added_item =>
                {
                    // A new row with no LastSync has never synced, so it is not reported.
                    if (!added_item.LastSync.HasValue)
                        return;
                    api_user_changes.GetOrAdd(added_item.ApiUserId, i => new PlayersChangedEventParams())
                        .LastSyncChangedIds.Add(added_item.PlayerId);
                },
                deleted_item => { });

            var notifications = new List<INotification>();

            // Example: if players 5 and 7 of user 2 both change lastSync, user 2 gets one
            // notification listing [5, 7].
            foreach (var (api_user_id, param) in api_user_changes)
            {
                var evt = NotificationEventFactory.BuildPlayerChangedEvent(param);
                notifications.Add(new WebHookNotification(api_user_id, evt));
            }

            // No asynchronous work is needed here, so the list is wrapped to fit the async
            // signature.
            return await Task.FromResult(notifications);
        }

        public override string DbCheckerName { get; } = "PlayerStateChangeTracker";
    }
}
