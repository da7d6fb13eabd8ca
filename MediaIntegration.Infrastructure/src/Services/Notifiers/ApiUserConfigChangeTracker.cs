/*
 * Watches API users and the schedule, attribute-value and play-block rows tied to each of them,
 * and turns their changes into config-changed webhook notifications. The base tracker calls
 * ReadAllDbRowsAsync for a fresh snapshot whenever the registered tables report a newer change
 * stamp. It then passes the previous and new snapshots to FindChangedAndGenerateNotifications,
 * which collects the ids of users whose summary columns differ.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Helpers.Collections;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediatR;
using Microsoft.Data.SqlClient;

#endregion

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    /// <summary>
    ///     Отслеживает изменения параметров ApiUsers для рассылки сообщений
    /// </summary>
    public class ApiUserConfigChangeTracker : BaseDbRowChangeTracker<ApiUserConfigRow>
    {
        /// <summary>
        /// These tables are passed to the base constructor, which registers them with the change
        /// checker; a newer change stamp on any of them triggers a re-read of the whole snapshot.
        /// </summary>
        private static readonly PelrodexTable[] _dependentTables =
        {
            PelrodexTable.ApiUsers,
            PelrodexTable.MpCovenantees,
            PelrodexTable.Users,
            PelrodexTable.ApiUserHooks,
            PelrodexTable.ApiUserSchedules,
            PelrodexTable.ApiUsersPlayBlocks,
            PelrodexTable.AttributeValues,
            PelrodexTable.ApiUserAttribVals
        };

        public override string DbCheckerName { get; } = "ApiUserConfigChangeTracker";

        public ApiUserConfigChangeTracker(ApiServiceConfig config, IDbTableRowChangeChecker table_change_checker,
            IMediator mediator)
            : base(config, table_change_checker, mediator, _dependentTables)
        {
        }

        /// <summary>
        /// Builds one summary row per ApiUsers row. Each child table contributes a max stamp and a
        /// row count. ISNULL gives 0 for a user with no child rows. The count catches deletions
        /// that the max stamp alone misses: deleting a row whose stamp is not the highest lowers
        /// the count from 3 to 2 while the max stays the same.
        /// </summary>
        protected override async Task<IEnumerable<ApiUserConfigRow>> ReadAllDbRowsAsync(SqlConnection connection)
        {
            var res =
                await connection.QueryAsync<ApiUserConfigRow>(@"
                SELECT users.id as Id, CAST(users.stamp as BIGINT) as Stamp, users.configJson as Config,
	                (SELECT CAST(ISNULL(MAX(aus.stamp), 0) as BIGINT) FROM ApiUser_Schedules as aus 
                        WHERE aus.apiUserId = users.id) AS ApiUserSchedulesMaxStamp,
	                (SELECT COUNT(aus.id) FROM ApiUser_Schedules as aus 
                        WHERE aus.apiUserId = users.id) AS ApiUserSchedulesCount,
	                (SELECT CAST(ISNULL(MAX(aav.stamp), 0) as BIGINT) FROM ApiUser_AttribVals as aav 
                        WHERE aav.apiUserId = users.id) AS ApiUserCategoriesMaxStamp,
	                (SELECT COUNT(aav.id) FROM ApiUser_AttribVals as aav 
                        WHERE aav.apiUserId = users.id) AS ApiUserCategoriesCount,
	                (SELECT CAST(ISNULL(MAX(apb.stamp), 0) as BIGINT) FROM ApiUsers_PlayBlocks as apb 
                        WHERE apb.api_user_id = users.id) AS ApiUserPlayBlocksMaxStamp,
	                (SELECT COUNT(apb.id) FROM ApiUsers_PlayBlocks as apb 
                        WHERE apb.api_user_id = users.id) AS ApiUserPlayBlocksCount	
                FROM ApiUsers as users
            ");
            return res;
        }

        /// <summary>
        /// The two single-row callbacks passed to Compare are empty, so notifications come only
        /// from the lambda that receives an old and new row together.
        /// </summary>
        protected override async Task<List<INotification>> FindChangedAndGenerateNotifications(SqlConnection connection,
            IReadOnlyList<ApiUserConfigRow> old_db_state, IReadOnlyList<ApiUserConfigRow> new_db_state)
        {
            var update_api_users = new List<int>();

            ModelListComparer.Compare(
                old_db_state,
                new_db_state,
                ApiUserConfigRow.Comparer.Equals,
                (old_item, new_item) =>
                {
                    // Each matching check adds the id and returns, so one pair of rows adds its
                    // user id at most once.
                    if (old_item.ApiUserSchedulesMaxStamp != new_item.ApiUserSchedulesMaxStamp ||
                        old_item.ApiUserSchedulesCount != new_item.ApiUserSchedulesCount)
                    {
                        update_api_users.Add(new_item.Id);
                        return;
                    }

                    if (old_item.ApiUserCategoriesMaxStamp != new_item.ApiUserCategoriesMaxStamp ||
                        old_item.ApiUserCategoriesCount != new_item.ApiUserCategoriesCount)
                    {
                        update_api_users.Add(new_item.Id);
                        return;
                    }

                    // The static object.Equals also returns true when both configs are null.
                    if (!Equals(old_item.Config, new_item.Config))
                    {
                        update_api_users.Add(new_item.Id);
                        return;
                    }

                    // Play-block changes count only for users whose current config is
                    // OnlyExplicitly; for any other AllowedBlocks value they produce no
                    // notification.
                    var user_config = ApiUserDtoConfigHelper.Deserialize(new_item.Config);
                    if (user_config.AllowedBlocks != AllowedBlocks.OnlyExplicitly) return;
                    if (old_item.ApiUserPlayBlocksMaxStamp != new_item.ApiUserPlayBlocksMaxStamp ||
                              old_item.ApiUserPlayBlocksCount != new_item.ApiUserPlayBlocksCount)
                        update_api_users.Add(new_item.Id);
                },
                _ => { },
                _ => { });

            // No awaited work happens here, so the list is wrapped in a completed task. Each
            // collected id becomes one WebHookNotification carrying a freshly built config-changed
            // event.
            return await Task.FromResult(update_api_users.Select(x => new WebHookNotification(x,
                NotificationEventFactory.BuildConfigChangedEvent())).Cast<INotification>().ToList());
        }
    }
}
