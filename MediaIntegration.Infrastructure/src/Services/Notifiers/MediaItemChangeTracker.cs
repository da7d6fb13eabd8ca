/*
 * Detects media item changes between two snapshots of PH rows linked to API users and turns them
 * into one webhook notification per API user. ReadAllDbRowsAsync supplies each snapshot.
 * FindChangedAndGenerateNotifications takes the old and new snapshots and passes them to
 * ModelListComparer with three local callbacks, which fill a per-user change set. It then reads PH
 * comments for items whose new status is Declined and builds the notifications. The callbacks
 * share the api_user_changes dictionary, so comments can only be attached after the comparison has
 * run.
 */
using CommonUtils.Extensions;
using CommonUtils.Helpers.Collections;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Mp;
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
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public class MediaItemChangeTracker : BaseDbRowChangeTracker<PhRow>
    {
        public override string DbCheckerName { get; } = nameof(MediaItemChangeTracker);

        /// <summary>
        /// Hands the base class the Ph and PhToAttributeValues tables, matching the PH and
        /// PH_TO_ATTRVALS tables the query below reads.
        /// </summary>
        public MediaItemChangeTracker(ApiServiceConfig config,
            IDbTableRowChangeChecker table_change_checker,
            IMediator mediator) : base(config, table_change_checker, mediator,
                new PelrodexTable[] { PelrodexTable.Ph, PelrodexTable.PhToAttributeValues })
        {

        }

        #region Abstract methods implementation

        protected override async Task<IEnumerable<PhRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {
            // The joins yield one row per item and linked API user, so an item tied to two users
            // appears twice with different ApiUserId values. DISTINCT drops duplicates that come
            // from several matching attribute values for the same user. Only attribute values
            // whose attr_id is null or 1 count, and TmStamp is cast to BIGINT and returned as
            // Stamp.
            return await connection.QueryAsync<PhRow>(@"
                SELECT DISTINCT ph.id as Id, ph.Cmd2 as Cmd2, ph.Deleted, ph.Archive,
                    CAST(ph.TmStamp as BIGINT) as Stamp, au.id as ApiUserId
                FROM PH as ph
	                JOIN PH_TO_ATTRVALS as pha ON pha.ph_id = ph.id 
	                JOIN ATTRIB_VALS as av ON av.id = pha.attrval_id 
	                JOIN ApiUser_AttribVals as auav ON auav.attribValsId = av.id
	                JOIN ApiUsers as au ON au.Id = auav.apiUserId
                WHERE av.attr_id IS NULL OR av.attr_id = 1
            ");
        }

        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(
            SqlConnection connection,
            IReadOnlyList<PhRow> old_db_state, IReadOnlyList<PhRow> new_db_state)
        {
            // Holds one change set per API user id, created on first use, so a user gets a
            // notification only when at least one of their rows was recorded.
            var api_user_changes = new Dictionary<int, MediaItemsChangedEventParams>();

            void CollectMediaItemChanges(PhRow old_item, PhRow new_item)
            {
                // An item counts as deleted when either Archive or Deleted is nonzero; for
                // example, Archive 1 with Deleted 0 is deleted.
                var old_item_deleted = old_item.Archive != 0 || old_item.Deleted != 0;
                var new_item_deleted = new_item.Archive != 0 || new_item.Deleted != 0;
                // A row that stays deleted records nothing, so it gets no entry for this user.
                if (old_item_deleted && new_item_deleted) return;

                var api_user_change = api_user_changes.GetOrAdd(
                    new_item.ApiUserId,
                    i => new MediaItemsChangedEventParams());

                if (old_item_deleted && new_item_deleted)
                {
                    // Do nothing
                }
                else if (!old_item_deleted && new_item_deleted)
                {
                    // Live before and deleted or archived now, so the item is reported only as a
                    // deletion, with no status entry.
                    api_user_change.DeletedIds.Add(new_item.Id);
                }
                else
                {
                    // Here the new row is live; its Cmd2 is mapped once to a status that both
                    // branches below use.
                    var new_status = PhDtoExtensions.Cmd2ToStatus(new_item.Cmd2);

                    if (old_item_deleted)
                    {
                        // A row that was deleted and is live again is reported as added, with its
                        // status unless Cmd2 maps to Undefined.
                        api_user_change.AddedIds.Add(new_item.Id);
                        if (new_status != MediaItemStatus.Undefined)
                        {
                            api_user_change.StatusChangedIds.Add(new ItemStatusParams<MediaItemStatus>
                            {
                                Id = new_item.Id,
                                Status = new_status
                            });
                        }
                    }
                    else
                    {
                        // Both versions are live, so the item is always listed as changed here,
                        // and a status entry is added only when the old and new Cmd2 map to
                        // different statuses.
                        api_user_change.ChangedIds.Add(new_item.Id);
                        var old_status = PhDtoExtensions.Cmd2ToStatus(old_item.Cmd2);
                        if (old_status != new_status)
                        {
                            api_user_change.StatusChangedIds.Add(new ItemStatusParams<MediaItemStatus>
                            {
                                Id = new_item.Id,
                                Status = new_status
                            });
                        }
                    }
                }
            }

            // Records the given row under its user as added, plus its status unless Cmd2 maps to
            // Undefined, the same way a restored row is handled above.
            void CollectAddedMediaItemInfo(PhRow added_item)
            {
                var api_user_change = api_user_changes.GetOrAdd(
                    added_item.ApiUserId,
                    i => new MediaItemsChangedEventParams());

                api_user_change.AddedIds.Add(added_item.Id);
                var new_status = PhDtoExtensions.Cmd2ToStatus(added_item.Cmd2);

                if (new_status != MediaItemStatus.Undefined)
                {
                    api_user_change.StatusChangedIds.Add(new ItemStatusParams<MediaItemStatus>
                    {
                        Id = added_item.Id,
                        Status = new_status
                    });
                }
            }

            // Records the given row under its user as deleted, without checking its flags or its
            // status.
            void CollectDeletedMediaItemInfo(PhRow deleted_item)
            {
                var api_user_change = api_user_changes.GetOrAdd(
                    deleted_item.ApiUserId,
                    i => new MediaItemsChangedEventParams());

                api_user_change.DeletedIds.Add(deleted_item.Id);
            }

            // Rows are matched with PhRow.Comparer.Equals; the first callback takes an old and a
            // new row, and the other two take a single row. All recording into api_user_changes
            // happens during this call.
            ModelListComparer.Compare(
                old_db_state, new_db_state, PhRow.Comparer.Equals,
                CollectMediaItemChanges,
                CollectAddedMediaItemInfo, CollectDeletedMediaItemInfo);

            // Gathers the declined entries of every user into one list, so a single query can
            // fetch all their comments.
            var declined_status_params = api_user_changes.Values.SelectMany(x => x.StatusChangedIds)
                .Where(x => x.Status == MediaItemStatus.Declined)
                .ToList();

            // With no declined entries, the extra query is skipped.
            if (declined_status_params.Any())
            {
                var item_ids = declined_status_params.Select(x => x.Id).ToList();

                // Dapper expands the ids list into the IN clause, so one round trip fetches the
                // comment of every declined item.
                foreach (var (id, comment) in await connection.QueryAsync<(int id, string comment)>(
                    "SELECT id, Comment as comment FROM PH WHERE id IN @ids;",
                    new { ids = item_ids }))
                {
                    // The same item id can be declined under several API users, so every matching
                    // entry gets the comment.
                    foreach (var status_param in declined_status_params.Where(x => x.Id == id))
                    {
                        status_param.Comment = comment;
                    }
                }
            }

            var notifications = new List<INotification>();

            // Each user's accumulated change set becomes a single webhook notification addressed
            // to that user id.
            foreach (var (api_user_id, api_user_change) in api_user_changes)
            {
                var ntf = NotificationEventFactory.BuildMediaItemChangedEvent(api_user_change);

                notifications.Add(new WebHookNotification(api_user_id, ntf));
            }

            return notifications;
        }

        #endregion
    }
}
