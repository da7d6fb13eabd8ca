/*
 * Detects changes in the media plan table and turns them into webhook notifications grouped by API
 * user. ReadAllDbRowsAsync loads every media plan joined to its owning API user.
 * FindChangedAndGenerateNotifications matches an old list of these rows against a new one with
 * ModelListComparer. Each added, deleted or changed row is filed into a
 * MediaPlansChangedEventParams kept per ApiUserId in a local dictionary. Each dictionary entry
 * then becomes one WebHookNotification.
 */
using CommonUtils.Extensions;
using CommonUtils.Helpers;
using CommonUtils.Helpers.Collections;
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
    public class MediaPlanChangeTracker : BaseDbRowChangeTracker<MpMediaPlanRow>
    {
        public override string DbCheckerName { get; } = "MediaPlanChangeTracker";

        /// <summary>
        /// Passes PelrodexTable.MpMediaPlans to the base, which ties this tracker to the media
        /// plans table; the constructor has no logic of its own.
        /// </summary>
        public MediaPlanChangeTracker(
            ApiServiceConfig config,
            IDbTableRowChangeChecker table_change_checker,
            IMediator mediator) : base(
                config: config,
                table_change_checker: table_change_checker,
                mediator: mediator,
                tables: PelrodexTable.MpMediaPlans
                )
        {

        }

        protected override async Task<IEnumerable<MpMediaPlanRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {
            // The inner joins drop plans whose covenantee has no row in ApiUsers, and a covenantee
            // with two API users yields two rows per plan. Stamp is cast to BIGINT so the column
            // arrives as an integer for the numeric Stamp property.
            return await connection.QueryAsync<MpMediaPlanRow>( //make Id and stamp in same querry actual
                @"
                SELECT mp.id as Id, mp.status as Status, 
                       mp.last_position_changed_time as LastPositionChangedTime, 
                       CAST(mp.stamp as BIGINT) as Stamp, au.id as ApiUserId 
                FROM mp_mediaplans as mp
	                INNER JOIN mp_covenantees as c ON mp.covenantees_id = c.id
	                INNER JOIN ApiUsers as au ON c.id = au.covenanteeId; ");
        }

        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(
            SqlConnection connection,
            IReadOnlyList<MpMediaPlanRow> old_db_state,
            IReadOnlyList<MpMediaPlanRow> new_db_state)
        {
            // Keyed by ApiUserId, so all changes for one user collect into a single event and that
            // user gets at most one notification per call.
            Dictionary<int, MediaPlansChangedEventParams> api_user_changes
                = new Dictionary<int, MediaPlansChangedEventParams>();


            ModelListComparer.Compare(
                old_list: old_db_state,
                new_list: new_db_state,
                exactly_equals: MpMediaPlanRow.Comparer.Equals,
                on_found_changed: (old_item, new_item) =>
                {
                    // The entry is created before the field checks, so if none of the three checks
                    // below fires, the user still gets an entry whose lists are empty.
                    MediaPlansChangedEventParams changed_event = api_user_changes
                                .GetOrAdd(new_item.ApiUserId, _ => new MediaPlansChangedEventParams());

                    // One row can land in several lists. For example, plan 7 with a new stamp and
                    // a new status goes into both ChangedIds and StatusChangedIds.
                    if (old_item.Stamp != new_item.Stamp)
                    {
                        changed_event.ChangedIds.Add(new_item.Id);
                    }

                    // A changed LastPositionChangedTime is reported on its own as a spot change,
                    // apart from the stamp check.
                    if (old_item.LastPositionChangedTime != new_item.LastPositionChangedTime)
                    {
                        changed_event.SpotsChangedIds.Add(new_item.Id);
                    }

                    if (old_item.Status != new_item.Status)
                    {
                        // A status that fails to parse is reported as Approved, the fallback
                        // passed to ParseEnum.
                        changed_event.StatusChangedIds.Add(new ItemStatusParams<MediaPlanStatus>()
                        {
                            Id = new_item.Id,
                            Status = new_item.Status.ParseEnum(MediaPlanStatus.Approved)
                        });
                    }
                },
                on_added: (added_item) =>
                {
                    MediaPlansChangedEventParams changed_event = api_user_changes
                                .GetOrAdd(added_item.ApiUserId, _ => new MediaPlansChangedEventParams());
                    changed_event.AddedIds.Add(added_item.Id);
                },
                on_deleted: (deleted_item) =>
                {
                    MediaPlansChangedEventParams changed_event = api_user_changes
                                .GetOrAdd(deleted_item.ApiUserId, _ => new MediaPlansChangedEventParams());
                    changed_event.DeletedIds.Add(deleted_item.Id);
                }
            );

            // Example: user 3 had plan 10 added and plan 11 deleted. This yields one notification
            // for user 3 with AddedIds [10] and DeletedIds [11].
            List<INotification> notifications = new List<INotification>();
            foreach ((int user_id, MediaPlansChangedEventParams @event) in api_user_changes)
            {
                NotificationEvent notification_event = NotificationEventFactory.BuildMediaPlanChangedEvent(@event);
                notifications.Add(new WebHookNotification(user_id, notification_event));
            }
            // Nothing here is awaited; the list is wrapped in a completed task to fit the async
            // signature.
            return await Task.FromResult(notifications);
        }
    }
}
