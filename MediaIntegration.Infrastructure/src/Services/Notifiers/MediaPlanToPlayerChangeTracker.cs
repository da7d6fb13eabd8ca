/*
 * Detects players being linked to or unlinked from media plans and reports those link changes as
 * webhook notifications per API user. ReadAllDbRowsAsync loads every player to media plan link
 * together with the API user that owns the plan. FindChangedAndGenerateNotifications compares an
 * old and a new list of these rows with ModelListComparer and fills one
 * MediaPlansChangedEventParams per ApiUserId. The file also defines RpPlayerToMediaPlanRow, the
 * row type both methods exchange, and its equality comparer.
 */
using CommonUtils.Extensions;
using CommonUtils.Helpers;
using CommonUtils.Helpers.Collections;
using CommonUtils.Models;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams.Common;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediatR;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public class MediaPlanToPlayerChangeTracker : BaseDbRowChangeTracker<RpPlayerToMediaPlanRow>
    {
        /// <summary>
        /// Binds this tracker to PelrodexTable.RpPlayerToMediaPlan through the base constructor.
        /// </summary>
        public MediaPlanToPlayerChangeTracker(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker, IMediator mediator) : base(config, table_change_checker, mediator, PelrodexTable.RpPlayerToMediaPlan)
        {
        }

        public override string DbCheckerName => "MediaPlanToPlayerChangeTracker";

        protected override async Task<IEnumerable<RpPlayerToMediaPlanRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {
            // The joins walk from link to plan to covenantee to API user, so links whose plan has
            // no covenantee with an API user are left out. Unaliased columns such as pmp.playerId
            // map to the struct's properties by name, since Dapper matches names
            // case-insensitively.
            return await connection.QueryAsync<RpPlayerToMediaPlanRow>( //make Id and stamp in same querry actual
                @"
                SELECT pmp.id, pmp.playerId, pmp.mediaPlanId, CAST(pmp.stamp as BIGINT) as Stamp, au.id as ApiUserId
                FROM dmdb_Player_MediaPlan as pmp
	                JOIN mp_mediaplans as mp ON mp.id = pmp.mediaPlanId
	                JOIN mp_covenantees as c ON mp.covenantees_id = c.id
	                JOIN ApiUsers as au ON c.id = au.covenanteeId;
            "
            );
        }

        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(
            SqlConnection connection,
                    IReadOnlyList<RpPlayerToMediaPlanRow> old_db_state,
                    IReadOnlyList<RpPlayerToMediaPlanRow> new_db_state)
        {
            Dictionary<int, MediaPlansChangedEventParams> api_user_changes
                = new Dictionary<int, MediaPlansChangedEventParams>();

            ModelListComparer.Compare(
                old_list: old_db_state,
                new_list: new_db_state,
                exactly_equals: RpPlayerToMediaPlanRow.Comparer.Equals,
                on_found_changed: (old_item, new_item) =>
                {
                },
                on_added: (added_item) =>
                {
                    MediaPlansChangedEventParams changed_event = api_user_changes
                                .GetOrAdd(added_item.ApiUserId, _ => new MediaPlansChangedEventParams());
                    // RelationId carries the player id, paired with the plan it was linked to. For
                    // example, player 4 linked to plan 9 gives MediaPlanId 9 and RelationId 4.
                    changed_event.PlayersAddedIds.Add(new MediaPlanRelationChangedParams() { MediaPlanId = added_item.MediaPlanId, RelationId = added_item.PlayerId });
                },
                on_deleted: (deleted_item) =>
                {
                    MediaPlansChangedEventParams changed_event = api_user_changes
                                .GetOrAdd(deleted_item.ApiUserId, _ => new MediaPlansChangedEventParams());
                    changed_event.PlayersDeletedIds.Add(new MediaPlanRelationChangedParams() { MediaPlanId = deleted_item.MediaPlanId, RelationId = deleted_item.PlayerId });
                }
            );

            // One notification is built for each API user that had at least one link added or
            // removed.
            List<INotification> notifications = new List<INotification>();
            foreach ((int user_id, MediaPlansChangedEventParams @event) in api_user_changes)
            {
                NotificationEvent notification_event = NotificationEventFactory.BuildMediaPlanChangedEvent(@event);
                notifications.Add(new WebHookNotification(user_id, notification_event));
            }
            // Returned as a completed task, since nothing here is awaited.
            return await Task.FromResult(notifications);
        }
    }

    public struct RpPlayerToMediaPlanRow : IBaseModel
    {
        /// <summary>
        /// Each read returns a new comparer instance, which compares all five fields, the private
        /// Stamp included.
        /// </summary>
        public static IEqualityComparer<RpPlayerToMediaPlanRow> Comparer { get => new RpPlayerToMediaPlanRowEqualityComparer(); }

        public int Id { get; set; }

        public int PlayerId { get; set; }

        public int MediaPlanId { get; set; }

        /// <summary>
        /// Private, so only the nested comparer reads it; it takes part in equality and hashing but
        /// is not exposed to callers.
        /// </summary>
        private ulong Stamp { get; set; }

        public int ApiUserId { get; set; }

        private sealed class RpPlayerToMediaPlanRowEqualityComparer : IEqualityComparer<RpPlayerToMediaPlanRow>
        {
            public bool Equals(RpPlayerToMediaPlanRow x, RpPlayerToMediaPlanRow y)
            {
                return x.Id == y.Id && x.PlayerId == y.PlayerId && x.MediaPlanId == y.MediaPlanId && x.Stamp == y.Stamp && x.ApiUserId == y.ApiUserId;
            }

            public int GetHashCode(RpPlayerToMediaPlanRow obj)
            {
                // Hashes the same five fields that Equals compares, so rows that are equal always
                // fall into the same hash bucket.
                return HashCode.Combine(obj.Id, obj.PlayerId, obj.MediaPlanId, obj.Stamp, obj.ApiUserId);
            }
        }
    }
}
