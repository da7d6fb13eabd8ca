/*
 * Tracks which API user owns each player. PlayerRow holds a player's id, its owning API user and a
 * stamp, and PlayerChangeTracker reads all players and compares an old and a new snapshot to tell
 * each API user which players it gained or lost. Additions and deletions are credited to the row's
 * owner. A changed row counts only when its ApiUserId differs, and then the player is reported as
 * deleted for the old owner and added for the new one. Results are grouped per owner into one
 * webhook notification each, and rows whose owner is null or 0 are left out.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using CommonUtils.Helpers.Collections;
using CommonUtils.Extensions;
using CommonUtils.Models;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.Services.Notifiers;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    /// <summary>
    /// ApiUserId is null or 0 for players without an owner. Such players are skipped when added or
    /// deleted.
    /// </summary>
    public struct PlayerRow : IBaseModel
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable because a player may have no owner; the tracker treats 0 the same as null in
        /// every branch.
        /// </summary>
        public int? ApiUserId { get; set; }
        /// <summary>
        /// Private, yet part of equality and hashing, so a stamp change alone makes two rows with
        /// the same Id and owner unequal.
        /// </summary>
        ulong Stamp { get; set; }

        public static IEqualityComparer<PlayerRow> Comparer { get; } = new PlayerRowEqualityComparer();

        sealed class PlayerRowEqualityComparer : IEqualityComparer<PlayerRow>
        {
            /// <summary>
            /// Compares all three fields, so the list comparison sees a row as changed when either
            /// its owner or its stamp differs. GetHashCode below combines the same three fields, so
            /// equal rows hash alike.
            /// </summary>
            public bool Equals(PlayerRow x, PlayerRow y) => x.Id == y.Id &&
                                                            x.ApiUserId == y.ApiUserId &&
                                                            x.Stamp == y.Stamp;

            public int GetHashCode(PlayerRow obj) => HashCode.Combine(obj.Id, obj.Stamp, obj.ApiUserId);
        }
    }

    public class PlayerChangeTracker : BaseDbRowChangeTracker<PlayerRow>
    {
        public override string DbCheckerName { get; } = "PlayerChangeTracker";

        public PlayerChangeTracker(
            ApiServiceConfig config,
            IDbTableRowChangeChecker table_change_checker,
            IMediator mediator
            )
            : base(config, table_change_checker, mediator, 
               PelrodexTable.RpPlayers)
        {
        }

        protected override async Task<IEnumerable<PlayerRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {

            return await connection.QueryAsync<PlayerRow>(
                "SELECT id, CAST(stamp as BIGINT) as Stamp, apiUserId FROM dmdb_Players;");
        }

        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(SqlConnection connection,
                IReadOnlyList<PlayerRow> old_db_state,
                IReadOnlyList<PlayerRow> new_db_state)
        {
            Dictionary<int, PlayersChangedEventParams> api_user_changes = new Dictionary<int, PlayersChangedEventParams>();

            ModelListComparer.Compare(old_db_state, new_db_state, PlayerRow.Comparer.Equals,
                on_found_changed: (old_item, new_item) =>
                {
                    // Ignore Stamp change (tracked by default), only process changes to ApiUserId
                    // Nullable.Equals compares their values if HasValue == true on both sides, or returns true if both are HasValue == false
                    if (Nullable.Equals(new_item.ApiUserId, old_item.ApiUserId)) return;

                    // else we have changed
                    if (old_item.ApiUserId is int old_api_user_id && old_api_user_id != 0)
                        api_user_changes.GetOrAdd(old_api_user_id, (i) => new PlayersChangedEventParams())
                                        .DeletedIds
                                        .Add(old_item.Id);

                    // Example: if player 15 moves from owner 4 to owner 9, 15 goes into DeletedIds
                    // for 4 and into AddedIds for 9. A change from null to 0 passes the
                    // Nullable.Equals check above, but both owner tests skip it, so nothing is
                    // reported.
                    if (new_item.ApiUserId is int new_api_user_id && new_api_user_id != 0)
                        api_user_changes.GetOrAdd(new_api_user_id, (i) => new PlayersChangedEventParams())
                                        .AddedIds
                                        .Add(new_item.Id);
                },
                on_added: added_item =>
                {
                    // As above, null and 0 mean no owner and are skipped.
                    if (!added_item.ApiUserId.HasValue || added_item.ApiUserId == 0) return;

                    // ApiUserId.Value cannot throw here because the line above returns when there
                    // is no value.
                    api_user_changes.GetOrAdd(added_item.ApiUserId.Value, (i) => new PlayersChangedEventParams())
                                    .AddedIds
                                    .Add(added_item.Id);
                },
                on_deleted: deleted_item =>
                {
                    if (!deleted_item.ApiUserId.HasValue || deleted_item.ApiUserId == 0) return;

                    api_user_changes.GetOrAdd(deleted_item.ApiUserId.Value, (i) => new PlayersChangedEventParams())
                                    .DeletedIds
                                    .Add(deleted_item.Id);
                }
            );

            List<INotification> notifications = new List<INotification>();
            // Creates one WebHookNotification for each owner that gained or lost at least one
            // player, addressed by its ApiUserId. If no row qualified, the list stays empty.
            foreach (var (subscriber_id, event_params) in api_user_changes)
            {
                var ev = NotificationEventFactory.BuildPlayerChangedEvent(event_params);

                notifications.Add(new WebHookNotification(subscriber_id, ev));
            }
            return await Task.FromResult(notifications);
        }
    }
}
