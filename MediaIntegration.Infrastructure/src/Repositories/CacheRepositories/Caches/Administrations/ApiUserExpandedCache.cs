/*
 * Keeps an in-memory cache of API user DTOs, each expanded with its covenantee, user, hooks,
 * attribute values, schedules and play blocks, loaded from SQL Server through Dapper multi-result
 * queries. The protected overrides serve the base trackable cache: CheckDbStateAsync compares a
 * stamp-only read with the cached models to choose ids to reload with ReadDbItemsAsync and ids to
 * drop. Both reads, and ForceGetAllAsync, go through ReadFromDbAsync, which stitches five result
 * sets into ApiUsers object graphs and maps the non-deleted ones to DTOs. The hook methods write
 * to ApiUserHooks directly, patch the hook list of the DTO passed in, and hand that DTO to
 * AddToTempCache.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using Microsoft.Data.SqlClient;
using CommonUtils.Exceptions;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.ApiAdministration.Helpers;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations
{
    public class ApiUserExpandedCache : BaseTrackableCache<ApiUserDto>
    {
        /// <summary>
        /// Passed to the base constructor with the row change checker; the entries mirror the
        /// tables the queries below read.
        /// </summary>
        private static readonly PelrodexTable[] _dependentTables = {
            PelrodexTable.ApiUsers,
            PelrodexTable.MpCovenantees,
            PelrodexTable.Users,
            PelrodexTable.ApiUserHooks,
            PelrodexTable.ApiUserSchedules,
            PelrodexTable.ApiUsersPlayBlocks,
            PelrodexTable.AttributeValues,
            PelrodexTable.ApiUserAttribVals,
        };

        public override string CacheName { get; } = "ApiUserExpandedCache";

        public ApiUserExpandedCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker)
            : base(config, mapper, table_change_checker, _dependentTables)
        {
        }

        /// <summary>
        /// Example: cache holds ids 1, 2 and 3; the stamp read returns 1 with equal stamps and 2
        /// with a changed stamp, so the result is refresh [2] and delete [3].
        /// </summary>
        protected override async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(IReadOnlyDictionary<int, CacheItem<ApiUserDto>> cache, SqlConnection connection, DbTransaction transaction)
        {
            var db_stamp_state_items = await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction);
            // ReadFromDbAsync already keys users by id, so grouping here only makes sure a
            // repeated id cannot make ToDictionary throw.
            var db_stamp_state = db_stamp_state_items
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First());

            var ids_to_refresh = new List<int>();
            foreach (var (id, db_dto) in db_stamp_state)
            {
                // get ids that has different stamps compared to DTOs in cache
                if (!cache.TryGetValue(id, out var cached_item) ||
                    !ApiUserCompareHelper.CompareStampExtended(cached_item.Model, db_dto))
                {
                    ids_to_refresh.Add(id);
                }
            }
            // Any cached id the stamp read did not return, such as a user removed from ApiUsers,
            // is dropped from the cache.
            var ids_to_delete = cache.Keys.Where(id => !db_stamp_state.ContainsKey(id)).ToList();

            return (ids_to_refresh, ids_to_delete);
        }

        /// <summary>
        /// The five statements must stay in the order ReadFromDbAsync reads them: users with
        /// covenantee and user, hooks, attribute values, schedules, play blocks.
        /// </summary>
        protected override async Task<List<ApiUserDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            var api_users = await ReadFromDbAsync(
            @"
                SELECT *
                FROM ApiUsers AS au
                    LEFT JOIN mp_covenantees AS c ON au.covenanteeId = c.id
                    LEFT JOIN USERS AS u ON c.users_id = u.id
                WHERE au.id IN @ids;

                SELECT *
                FROM ApiUserHooks
                WHERE apiUserId IN @ids;

                SELECT *
                FROM ApiUser_AttribVals
                    JOIN ATTRIB_VALS AS av ON attribValsId = av.id
                WHERE apiUserId IN @ids;

                SELECT *
                FROM ApiUser_Schedules
                WHERE apiUserId IN @ids;

                SELECT *
                FROM ApiUsers_PlayBlocks
                WHERE api_user_id IN @ids; ",
                new { ids }, connection, transaction);

            // Counts full reads; Interlocked keeps the count correct if reads overlap.
            Interlocked.Increment(ref TestReadDbItemsCount);

            return api_users.ToList();
        }

        /// <summary>
        /// Selects only ids, stamps and parent keys, but keeps the same statement order and the
        /// same id columns as the full read, because ReadFromDbAsync splits rows on columns named
        /// id.
        /// </summary>
        protected override async Task<List<ApiUserDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, DbTransaction transaction)
        {
            var api_users = await ReadFromDbAsync(
                 @"
                SELECT au.id, au.stamp, c.id, c.stamp, u.id, u.stamp
                FROM ApiUsers AS au
                    LEFT JOIN mp_covenantees AS c ON au.covenanteeId = c.id
                    LEFT JOIN USERS AS u ON c.users_id = u.id
                WHERE au.id IN @ids;

                SELECT h.id, h.stamp, h.apiUserId
                FROM ApiUsers AS au
                    JOIN ApiUserHooks AS h ON au.id = h.apiUserId
                WHERE au.id IN @ids;

                SELECT auav.id, auav.stamp, auav.apiUserId, av.id, av.TmStamp
                FROM ApiUsers AS au
                    LEFT JOIN ApiUser_AttribVals AS auav ON auav.apiUserId = au.id
                    JOIN ATTRIB_VALS AS av ON auav.attribValsId = av.id
                WHERE au.id IN @ids;

                SELECT s.id, s.stamp, s.apiUserId
                FROM ApiUsers AS au
                    JOIN ApiUser_Schedules AS s ON au.id = s.apiUserId
                WHERE au.id IN @ids;

                SELECT aupb.id, aupb.stamp, aupb.api_user_id
                FROM ApiUsers AS au
                    JOIN ApiUsers_PlayBlocks aupb ON au.id = aupb.api_user_id
                WHERE au.id IN @ids; ",
                new { ids }, connection, transaction);

            // Counts stamp-only reads, separately from full reads.
            Interlocked.Increment(ref TestReadDbStampCount);

            return api_users.ToList();
        }

        /// <summary>
        /// The caller's query must return exactly five result sets in the order of the Read calls
        /// below; reading them out of order fails because GridReader is forward-only.
        /// </summary>
        private async Task<IEnumerable<ApiUserDto>> ReadFromDbAsync(string query, object query_params, SqlConnection connection,
            DbTransaction transaction)
        {
            using var multi_read = await connection.QueryMultipleAsync(query, query_params, transaction);

            // Splitting on "id" starts a new object at each id column, so au.*, c.* and u.* become
            // three objects; covenantee is null when the left join finds no row, and then the user
            // is not attached.
            var api_users = multi_read
                .Read<ApiUsers, mp_covenantees, USERS, ApiUsers>((api_user, covenantee, user) =>
                    {
                        if (covenantee != null)
                        {
                            covenantee.USERS = user;
                        }
                        api_user.mp_covenantees = covenantee;
                        return api_user;
                    }, "id")
                .GroupBy(x => x.id)
                .ToDictionary(x => x.Key, x => x.First());

            // Load api user hooks
            foreach (var api_user_hook in multi_read.Read<ApiUserHooks>())
            {
                // Child rows whose user is not in the first result set are ignored.
                if (api_users.TryGetValue(api_user_hook.apiUserId, out var api_user))
                {
                    api_user.ApiUserHooks.Add(api_user_hook);
                }
            }

            // Load api user attribute values
            foreach (var api_user_av in multi_read.Read<ApiUser_AttribVals, ATTRIB_VALS, ApiUser_AttribVals>(
                (api_user_to_category, category) =>
                {
                    api_user_to_category.attribVals = category;
                    return api_user_to_category;
                }, "id"))
            {
                if (api_users.TryGetValue(api_user_av.apiUserId, out var api_user))
                {
                    api_user.ApiUser_AttribVals.Add(api_user_av);
                }
            }

            // Load api user schedules
            foreach (var api_user_schedule in multi_read.Read<ApiUser_Schedules>())
            {
                if (api_users.TryGetValue(api_user_schedule.apiUserId, out var api_user))
                {
                    api_user.ApiUser_Schedules.Add(api_user_schedule);
                }
            }

            // Load api user play blocks
            foreach (var api_user_play_block in multi_read.Read<ApiUsers_PlayBlocks>())
            {
                if (api_users.TryGetValue(api_user_play_block.api_user_id, out var api_user))
                {
                    // Sets the back reference from the play block to its user before adding it to
                    // the user's list.
                    api_user_play_block.ApiUsers = api_user;
                    api_user.ApiUsers_PlayBlocks.Add(api_user_play_block);
                }
            }

            // Users with a non-zero deleted flag are left out, and the rest are mapped in
            // ascending id order.
            return Mapper.Map<IEnumerable<ApiUserDto>>(api_users.Values.Where(x => x.deleted == 0).OrderBy(x => x.id));
        }
        /// <summary>
        /// Inserts the hook and reads back the stored row through OUTPUT INSERTED.*, so the
        /// returned DTO carries the id the database generated.
        /// </summary>
        public async Task<ApiUserHookDto> CreateHookAsync(ApiUserDto api_user_dto, ApiUserHookDto api_user_hook_dto)
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);

            var data_model = Mapper.Map<ApiUserHooks>(api_user_hook_dto);

            var raw_result = await connection.QuerySingleOrDefaultAsync<ApiUserHooks>($@"
                INSERT INTO ApiUserHooks (apiUserId, url, configJson) 
                OUTPUT INSERTED.* 
                VALUES(@apiUserId, @url, @configJson); ", data_model);
            if (raw_result == null)
            {
                // The id in this message comes from the mapped input model, not from a stored row.
                throw new PublicBusinessException($"Failed to create ApiUserHooks with id={data_model.id}");
            }
            var created_model = Mapper.Map<ApiUserHookDto>(raw_result);

            // Modify result item 
            var existing_api_user_hook_dto = api_user_dto.ApiUserHooks.FirstOrDefault(x => x.Id == created_model.Id);
            if (existing_api_user_hook_dto == null)
            {
                // Add as new
                api_user_dto.ApiUserHooks.Add(created_model);
            }
            else
            {
                // Insert at the position of the existing item
                api_user_dto.ApiUserHooks.Insert(api_user_dto.ApiUserHooks.IndexOf(existing_api_user_hook_dto), created_model);
            }

            // Update cache
            AddToTempCache(api_user_dto);

            return created_model;
        }

        /// <summary>
        /// Only url and configJson are written, matched by id; the other columns keep their stored
        /// values.
        /// </summary>
        public async Task<bool> UpdateHookAsync(ApiUserDto api_user_dto, ApiUserHookDto model)
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);
            
            var api_user_hook = Mapper.Map<ApiUserHooks>(model);

            var raw_result = await connection.QuerySingleOrDefaultAsync<ApiUserHooks>(
                "UPDATE ApiUserHooks  SET url = @url, configJson = @configJson  OUTPUT INSERTED.*  WHERE id = @id", api_user_hook);
            if (raw_result == null)
            {
                throw new PublicBusinessException($"Failed to update ApiUserHooks with api user id={api_user_dto.Id}");
            }
            var updated_model = Mapper.Map<ApiUserHookDto>(raw_result);

            // Update result item 
            api_user_dto.ApiUserHooks = api_user_dto.ApiUserHooks
                .Select(x => x.Id == updated_model.Id ? updated_model : x)
                .ToList();

            // Update cache
            AddToTempCache(api_user_dto);

            // Reaching this line means a row was updated, since a missing row throws above.
            return true;
        }

        /// <summary>
        /// Returns true only when exactly one row was deleted, yet the hook is removed from the DTO
        /// and the cache whatever the row count.
        /// </summary>
        public async Task<bool> DeleteHookAsync(ApiUserDto api_user_dto, ApiUserHookDto model)
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);

            var api_user_hook = Mapper.Map<ApiUserHooks>(model);

            var res = await connection.ExecuteAsync("DELETE FROM ApiUserHooks WHERE id = @id", api_user_hook) == 1;

            // Update result item 
            api_user_dto.ApiUserHooks = api_user_dto.ApiUserHooks
                .Where(x => x.Id != model.Id)
                .ToList();

            // Update cache
            AddToTempCache(api_user_dto);

            return res;
        }

        /// <summary>
        /// Removes every hook row of the user in one statement; the affected row count is not
        /// checked.
        /// </summary>
        public async Task DeleteAllHooksAsync(ApiUserDto api_user_dto)
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);
            await connection.ExecuteAsync("DELETE FROM ApiUserHooks WHERE apiUserId = @api_user_id", new {api_user_id = api_user_dto.Id});

            // Update result item 
            api_user_dto.ApiUserHooks = new List<ApiUserHookDto>();

            // Update cache
            AddToTempCache(api_user_dto);
        }

        /// <summary>
        /// Reads all users with no id filter and no transaction; Dapper opens the new connection
        /// itself for the query.
        /// </summary>
        public async Task<List<ApiUserDto>> ForceGetAllAsync()
        {
            await using var connection = new SqlConnection(Config.PelrodexConnectionString);

            // The hook, schedule and play block statements join ApiUsers so they return rows only
            // for users that exist.
            var res = (await ReadFromDbAsync(
                @"
                SELECT *
                FROM ApiUsers AS au
                    LEFT JOIN mp_covenantees AS c ON au.covenanteeId = c.id
                    LEFT JOIN USERS AS u ON c.users_id = u.id;

                SELECT h.*
                FROM ApiUsers AS au
                    JOIN ApiUserHooks AS h ON au.id = h.apiUserId;

                SELECT *
                FROM ApiUser_AttribVals
                    JOIN ATTRIB_VALS AS av ON attribValsId = av.id;   

                SELECT s.*
                FROM ApiUsers AS au
                    JOIN ApiUser_Schedules AS s ON au.id = s.apiUserId;

                SELECT aupb.*
                FROM ApiUsers AS au
                    JOIN ApiUsers_PlayBlocks aupb ON au.id = aupb.api_user_id; ",
                null, connection, null)).ToList();

            // Counted as a full read, the same as ReadDbItemsAsync.
            Interlocked.Increment(ref TestReadDbItemsCount);

            // Each loaded user is put into the temp cache one at a time; deleted users were
            // already left out by ReadFromDbAsync.
            foreach (var x in res)
            {
                // Update cache
                AddToTempCache(x);
            }

            return res;
        }
    }
}
