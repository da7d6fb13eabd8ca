/*
 * Turns the difference between two snapshots of player-profile-to-media-plan links into webhook
 * notifications, one per API user. ReadAllDbRowsAsync loads every link together with the API user
 * it belongs to. FindChangedAndGenerateNotifications takes an old and a new list of these rows and
 * groups added and deleted links by ApiUserId. It then builds one media-plan-changed event for
 * each user. The constructor passes the config, checker, mediator and the
 * RpPlayerProfileToMediaPlan table identifier on to BaseDbRowChangeTracker.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using CommonUtils.Helpers.Collections;
using CommonUtils.Extensions;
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
    public class MediaPlanToPlayerProfileChangeTracker : BaseDbRowChangeTracker<RpPlayerProfileToMediaPlanRow>
    {
        public MediaPlanToPlayerProfileChangeTracker(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker, IMediator mediator)
            : base(config, table_change_checker, mediator, 
               PelrodexTable.RpPlayerProfileToMediaPlan)
        {
        }

        public override string DbCheckerName => "MediaPlanToPlayerProfileChangeTracker";

        protected override async Task<IEnumerable<RpPlayerProfileToMediaPlanRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {
            // The inner joins go from link to media plan to covenantee to API user. A link
            // therefore gives one row for each API user of its plan's covenantee, and a link with
            // no matching API user is not read at all. The stamp is cast to BIGINT to fill the
            // numeric Stamp field.
            return await connection.QueryAsync<RpPlayerProfileToMediaPlanRow>(
                @"
                SELECT pmp.id, pmp.playerProfileId, pmp.mediaPlanId, CAST(pmp.stamp as BIGINT) as Stamp, au.id as ApiUserId
                FROM dmdb_PlayerProfile_MediaPlan as pmp
	                JOIN mp_mediaplans as mp ON mp.id = pmp.mediaPlanId
	                JOIN mp_covenantees as c ON mp.covenantees_id = c.id
	                JOIN ApiUsers as au ON c.id = au.covenanteeId;
            ");
        }

        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(SqlConnection connection,
                IReadOnlyList<RpPlayerProfileToMediaPlanRow> old_db_state,
                IReadOnlyList<RpPlayerProfileToMediaPlanRow> new_db_state)
        {
            // Keyed by ApiUserId, each entry gathers every added and deleted link reported for
            // that user, so the loop below sends a single notification per user.
            Dictionary<int, MediaPlansChangedEventParams> api_user_changes = new Dictionary<int, MediaPlansChangedEventParams>();

            ModelListComparer.Compare(old_db_state, new_db_state, RpPlayerProfileToMediaPlanRow.Comparer.Equals,
                on_found_changed: (old_item, new_item) =>
                {
                    // do nothing, we don't care about changed elements
                },
                on_added: added_item =>
                {
                    // Example: an added row with ApiUserId 12, MediaPlanId 3 and PlayerProfileId 7
                    // creates or reuses the entry for 12 and appends {MediaPlanId 3, RelationId 7}
                    // to its ProfilesAddedIds.
                    api_user_changes
                        .GetOrAdd(added_item.ApiUserId, (i) => new MediaPlansChangedEventParams())
                        .ProfilesAddedIds
                        .Add(new MediaPlanRelationChangedParams()
                        {
                            MediaPlanId = added_item.MediaPlanId,
                            RelationId = added_item.PlayerProfileId
                        });
                },
                on_deleted: deleted_item =>
                {
                    // Works like the added case but fills ProfilesDeletedIds. Rows for the same
                    // link under different API users go into separate entries.
                    api_user_changes
                        .GetOrAdd(deleted_item.ApiUserId, (i) => new MediaPlansChangedEventParams())
                        .ProfilesDeletedIds
                        .Add(new MediaPlanRelationChangedParams()
                        {
                            MediaPlanId = deleted_item.MediaPlanId,
                            RelationId = deleted_item.PlayerProfileId
                        });
                }
            );

            List<INotification> notifications = new List<INotification>();
            foreach (var (subscriber_id, event_params) in api_user_changes)
            {
                var ev = NotificationEventFactory.BuildMediaPlanChangedEvent(event_params);

                notifications.Add(new WebHookNotification(subscriber_id, ev));
            }
            // Nothing is awaited here: Task.FromResult only wraps the finished list to fit the
            // async signature, and an empty dictionary gives an empty list.
            return await Task.FromResult(notifications);
        }
    }
}
