/*
 * Keeps an in-memory cache of covenantee DTOs, each carrying the media plans whose
 * ignoreByMediaPlaner column matches MediaPlanIgnoreType, and lets callers create, rename, delete
 * and change the status of those media plans. The base tracking cache drives refreshes through
 * three overrides: ReadDbStampOnlyItemsAsync fetches only ids and stamps, CheckDbStateAsync
 * compares them with cached items to pick ids to reload or drop, and ReadDbItemsAsync loads full
 * rows for reloading. The write methods first find the covenantee through GetAsync and check in
 * the database that the plan belongs to it. They then change mp_mediaplans in a transaction and,
 * only after a commit, patch the cached covenantee's MediaPlans collection in place.
 * MediaPlanIgnoreType scopes every query, and the create and update methods write it into the
 * stored row.
 */
using AutoMapper;
using CommonUtils.Exceptions;
using CommonUtils.Models;
using CommonUtils.Models.Helpers;
using Dapper;
using DataUtils.Common.Sql;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs
{
    /// <summary>
    /// Кэш сущности рекламого агентства
    /// </summary>
    public class CovenanteeIncludeMpCache : BaseTrackableCache<CovenanteeDto>
    {
        #region Overriden properties

        /// <summary>
        /// Passed to the base constructor along with the change checker; covenantee data is built
        /// from both tables, so a change in either can affect a cached item.
        /// </summary>
        private static readonly PelrodexTable[] DependentTables =
        {
            PelrodexTable.MpCovenantees,
            PelrodexTable.MpMediaPlans
        };

        /// <summary>
        /// Virtual, so a derived cache can serve the other group of media plans. Every query
        /// filters ignoreByMediaPlaner by its int value, and writes store its ToBool() form.
        /// </summary>
        protected virtual MediaPlanIgnoreType MediaPlanIgnoreType => MediaPlanIgnoreType.UseByMediaPlanner;

        /// <summary>
        /// Ключ кэша
        /// </summary>
        public override string CacheName => nameof(CovenanteeIncludeMpCache);

        #endregion

        /// <summary>
        /// consructor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="mapper"></param>
        /// <param name="table_change_checker"></param>
        public CovenanteeIncludeMpCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker)
            : base(config, mapper, table_change_checker, DependentTables)
        {
        }

        /// <summary>
        /// Проверка состояния БД
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        protected override async Task<(List<int> ids_to_refresh, List<int> ids_to_delete)> CheckDbStateAsync(
            IReadOnlyDictionary<int, CacheItem<CovenanteeDto>> cache,
            SqlConnection connection,
            System.Data.Common.DbTransaction transaction
        )
        {
            // Keyed by covenantee id. GroupBy with First keeps ToDictionary from throwing if an id
            // ever came back twice; ReadFromDbAsync already merges join rows per covenantee.
            var db_stamp_state = (await ReadDbStampOnlyItemsAsync(cache.Keys, connection, transaction))
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, x => x.First());

            var ids_to_reload = new List<int>();

            foreach ((var covenantee_id, var covenantee_dto) in db_stamp_state)
            {
                // An id returned by the database that the cache does not hold is queued for a full
                // load.
                if (!cache.TryGetValue(covenantee_id, out var cache_item))
                {
                    ids_to_reload.Add(covenantee_id);
                    continue;
                }

                // The covenantee row's stamp and the media plan id and stamp lists are compared.
                if (!cache_item.Model.DtoIsEqualTo(covenantee_dto) ||
                    !cache_item.Model.MediaPlans.DtoListAreEqualTo(covenantee_dto.MediaPlans))
                {
                    ids_to_reload.Add(covenantee_id);
                }
            }

            // Cached ids with no covenantee row left in the result are dropped. For example, if
            // ids 5 and 7 are cached and only 5 comes back, 7 is returned here.
            var ids_to_drop = cache.Keys
                .Where(id => !db_stamp_state.ContainsKey(id))
                .ToList();

            return (ids_to_reload, ids_to_drop);
        }

        protected override async Task<List<CovenanteeDto>> ReadDbItemsAsync(IEnumerable<int> ids, SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            var query_params = new
            {
                ids,
                ignoreType = (int)MediaPlanIgnoreType
            };

            var result = (await ReadFromDbAsync(@"
                SELECT * 
                FROM mp_covenantees as c 
                    LEFT JOIN mp_mediaplans as mp ON mp.covenantees_id = c.id AND mp.ignoreByMediaPlaner = @ignoreType
                WHERE c.id IN @ids;",
                query_params,
                connection, transaction
            )).ToList();
            // Counts full reads atomically, since refreshes may run concurrently.
            Interlocked.Increment(ref TestReadDbItemsCount);
            return result;
        }

        protected override async Task<List<CovenanteeDto>> ReadDbStampOnlyItemsAsync(IEnumerable<int> ids, SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            var query_params = new
            {
                ids,
                ignoreType = (int)MediaPlanIgnoreType
            };

            // Selects only the ids and stamps needed for comparison. Dapper's default split on the
            // column named id starts the mp_mediaplans object at the second id column.
            var result = (await ReadFromDbAsync(@"
                SELECT c.id, c.stamp, mp.id, mp.stamp 
                FROM mp_covenantees as c 
                    LEFT JOIN mp_mediaplans as mp ON mp.covenantees_id = c.id AND mp.ignoreByMediaPlaner = @ignoreType
                WHERE c.id IN @ids;",
                query_params,
                connection, transaction
            )).ToList();
            Interlocked.Increment(ref TestReadDbStampCount);
            return result;
        }

        private async Task<IEnumerable<CovenanteeDto>> ReadFromDbAsync(string query, object query_params, SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            // Dapper's multi-mapping yields one covenantee object per joined row, each holding at
            // most one plan. A no-match LEFT JOIN row gives a null mp, which is skipped. Grouping
            // by id then merges them: covenantee 3 with plans 12 and 10 arrives as two rows and
            // becomes one model with plans [10, 12]. A covenantee without plans becomes a model
            // with an empty list.
            var data_models = (await connection.QueryAsync<mp_covenantees, mp_mediaplans, mp_covenantees>(
                query,
                (c, mp) => {
                    if (mp != null) c.mp_mediaplans.Add(mp);
                    return c;
                },
                query_params,
                transaction
            ))
            .GroupBy(x => x.id)
            .Select(grouping => {
                var data_model = grouping.First();

                data_model.mp_mediaplans = grouping
                    .Select(x => x.mp_mediaplans.SingleOrDefault())
                    .Where(x => x != null)
                    .OrderBy(x => x.id)
                    .ToList();

                return data_model;
            })
            .OrderBy(x => x.id);

            // Both reads return covenantees and their plans sorted by id, so they come back in a
            // fixed order.
            return Mapper.Map<IEnumerable<CovenanteeDto>>(data_models);
        }

        /// <summary>
        /// The covenantee must be found through GetAsync before anything is written. The
        /// ext_connection and ext_transaction arguments go to SqlConnectionProxy together with the
        /// connection string, so the insert can join a caller's connection and transaction.
        /// </summary>
        public async Task<MediaPlanDto> CreateMediaPlanAsync(int covenantee_id, MediaPlanDto media_plan_dto, int? interval, bool check_unique_name, SqlConnection ext_connection = null, System.Data.Common.DbTransaction ext_transaction = null)
        {
            var covenantee_dto = await GetAsync(covenantee_id);
            if (covenantee_dto == null)
                throw new PublicBusinessException($"Covenantee with id '{covenantee_id}' not found");

            // The checked covenantee replaces the one in the DTO, as in UpdateMediaPlanAsync.
            media_plan_dto.CovenanteeId = covenantee_id;

            var data_model = Mapper.Map<mp_mediaplans>(media_plan_dto);
            // The plan starts at today's midnight and ends at the next midnight. A plan created at
            // 15:00 gets begin 00:00 of that day and end 00:00 of the following day.
            data_model.begin_date = DateTime.Today;
            data_model.end_date = data_model.begin_date.AddDays(1);
            data_model.creation_date = DateTime.Now;
            data_model.modify_date = DateTime.Now;
            data_model.mode = 1;
            data_model.ignoreByMediaPlaner = MediaPlanIgnoreType.ToBool();

            // The reservation start and length come from the requested status, and interval feeds
            // the length in hours.
            data_model.reserv_from = media_plan_dto.Status.GetReservedFrom();
            data_model.reserv_term = media_plan_dto.Status.GetReservedHours(interval);

            using var connection_proxy = new SqlConnectionProxy(Config.PelrodexConnectionString, ext_connection, ext_transaction);

            await connection_proxy.BeginTransactionAsync();
            try
            {
                // The name check runs on the same connection and transaction as the insert, so it
                // happens just before the row is added.
                if (check_unique_name)
                    await CheckUniqueName(data_model.name, MediaPlanIgnoreType, connection_proxy.Instance, connection_proxy.Transaction);

                // OUTPUT INSERTED.* returns the stored row, including database-generated values
                // such as the new id, and that row is what is cached and returned.
                var created_data_model = await connection_proxy.Instance.QuerySingleOrDefaultAsync<mp_mediaplans>(@"
            INSERT INTO mp_mediaplans 
                (users_id, tariff_scales_id, covenantees_id, schedules_id,   
                 name, begin_date, end_date, modify_date, status, payment_way, 
                 network_id, creation_date, last_position_changed_time, mode,
                 reserv_from, reserv_term, force_simplified_state_check_mode,
                 ignoreByMediaPlaner) 
            OUTPUT INSERTED.* 
            VALUES(@users_id, @tariff_scales_id, @covenantees_id, @schedules_id,
                   @name, @begin_date, @end_date, @modify_date, @status, @payment_way, 
                   @network_id, @creation_date, @last_position_changed_time, @mode,
                   @reserv_from, @reserv_term, @force_simplified_state_check_mode,
                   @ignoreByMediaPlaner);",
                    data_model,
                    transaction: connection_proxy.Transaction
                );

                if (created_data_model == null) // if just created object not found
                    throw new PublicBusinessException($"Failed to insert mp_mediaplans");

                // The cache is patched only after the commit, so a rolled-back insert never
                // appears in the cached covenantee.
                await connection_proxy.CommitTransactionAsync();

                var created_media_plan_dto = Mapper.Map<MediaPlanDto>(created_data_model);
                CovenanteeAddOrUpdateMediaPlan(covenantee_dto, created_media_plan_dto);

                return created_media_plan_dto;
            }
            catch
            {
                // Any failure, including a duplicate name or a missing inserted row, rolls the
                // transaction back and rethrows the original exception.
                await connection_proxy.RollbackTransactionAsync();
                throw;
            }
        }

        /// <summary>
        /// Counts media plans with this name in the same ignore group for all covenantees, not just
        /// one, and throws a PublicBusinessException when any exists.
        /// </summary>
        private static async Task CheckUniqueName(string name, MediaPlanIgnoreType ignore_type, SqlConnection connection, System.Data.Common.DbTransaction transaction)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            var query_params = new
            {
                name,
                ignoreType = (int)ignore_type
            };

            var exists = await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*) 
                FROM mp_mediaplans 
                WHERE name = @name 
                  AND ignoreByMediaPlaner = @ignoreType",
                query_params,
                transaction: transaction
            ) > 0;

            if (exists)
                throw new PublicBusinessException($"MediaPlan with the name '{name}' already exists");
        }

        /// <summary>
        /// Although the whole DTO is mapped, the SQL changes only the name column of the row with
        /// the DTO's id. The covenantee id from the argument overrides the DTO's.
        /// </summary>
        public async Task<MediaPlanDto> UpdateMediaPlanAsync(int covenantee_id, MediaPlanDto media_plan_dto, bool check_unique_name, SqlConnection ext_connection = null, System.Data.Common.DbTransaction ext_transaction = null)
        {
            var covenantee_dto = await GetAsync(covenantee_id);
            if (covenantee_dto == null)
                throw new PublicBusinessException($"Covenantee with id '{covenantee_id}' not found");

            media_plan_dto.CovenanteeId = covenantee_id;

            var data_model = Mapper.Map<mp_mediaplans>(media_plan_dto);
            data_model.ignoreByMediaPlaner = MediaPlanIgnoreType.ToBool();

            using var connection_proxy = new SqlConnectionProxy(Config.PelrodexConnectionString, ext_connection, ext_transaction);

            // A plan owned by another covenantee or in the other ignore group gets the same "not
            // found" error as a missing one. This check runs before the transaction begins.
            if (!await CheckAccessToMediaPlan(
                    media_plan_dto.Id,
                    covenantee_id,
                    MediaPlanIgnoreType,
                    connection_proxy.Instance,
                    connection_proxy.Transaction))
                    throw new PublicBusinessException($"MediaPlan not found");

            await connection_proxy.BeginTransactionAsync();
            try
            {
                if (check_unique_name)
                    await CheckUniqueName(data_model.name, MediaPlanIgnoreType, connection_proxy.Instance, connection_proxy.Transaction);

                var updated_data_model = await connection_proxy.Instance.QuerySingleOrDefaultAsync<mp_mediaplans>(@"
                UPDATE mp_mediaplans 
                SET name = @name
                OUTPUT INSERTED.*
                WHERE id = @id;",
                    data_model,
                    transaction: connection_proxy.Transaction
                );

                // OUTPUT INSERTED.* yields no row when no row has this id, so null means nothing
                // was updated and the catch rolls back.
                if (updated_data_model == null) // if just updated object not found
                    throw new PublicBusinessException($"Failed to update mp_mediaplans with id={data_model.id}");

                await connection_proxy.CommitTransactionAsync();

                var updated_media_plan_dto = Mapper.Map<MediaPlanDto>(updated_data_model);
                // The cached entry is replaced with the row as stored, not with the caller's DTO.
                CovenanteeAddOrUpdateMediaPlan(covenantee_dto, updated_media_plan_dto);

                return updated_media_plan_dto;
            }
            catch
            {
                await connection_proxy.RollbackTransactionAsync();
                throw;
            }
        }

        /// <summary>
        /// MediaPlans is keyed by plan id; AddOrUpdate inserts the DTO under that key or replaces
        /// the existing entry with it, changing the cached covenantee object in place.
        /// </summary>
        private static void CovenanteeAddOrUpdateMediaPlan(CovenanteeDto covenantee_dto, MediaPlanDto updated_model)
        {
            covenantee_dto.MediaPlans.AddOrUpdate(updated_model.Id, updated_model, (i, dto) => updated_model);
        }

        /// <summary>
        /// Opens its own connection and runs without a transaction. The ownership check and the
        /// DELETE both filter on covenantee and ignore group.
        /// </summary>
        public async Task<bool> DeleteMediaPlanAsync(int covenantees_id, int media_plan_id)
        {
            var covenantee_dto = await GetAsync(covenantees_id);
            if (covenantee_dto == null)
                throw new PublicBusinessException($"Covenantee with id '{covenantees_id}' not found");

            var query_params = new {
                media_plan_id, 
                covenantees_id,
                ignoreType = (int)MediaPlanIgnoreType
            };

            await using var connection = new SqlConnection(Config.PelrodexConnectionString);

            // нужно проверить владельца медиаплана
            if (!await CheckAccessToMediaPlan(
                media_plan_id,
                covenantees_id,
                MediaPlanIgnoreType,
                connection))
                throw new PublicBusinessException($"MediaPlan not found");

            // True only when exactly one row was deleted.
            var execute_result = await connection.ExecuteAsync(@"
                DELETE FROM mp_mediaplans 
                WHERE id = @media_plan_id 
                  AND covenantees_id = @covenantees_id 
                  AND ignoreByMediaPlaner = @ignoreType", query_params) == 1;
            
            // The plan id is removed from the cached covenantee whatever the DELETE reported.
            covenantee_dto.MediaPlans.TryRemove(media_plan_id, out _);
            return execute_result;
        }

        /// <summary>
        /// The covenantee is taken from the API user, not from an argument, so a user can only
        /// change plans of its own covenantee.
        /// </summary>
        public async Task<MediaPlanDto> UpdateMediaPlanStatusAsync(ApiUserDto api_user, int media_plan_id, MediaPlanStatus status, int? interval, SqlConnection ext_connection, System.Data.Common.DbTransaction ext_transaction)
        {
            var covenantee_id = api_user.CovenanteeId;
            if (!covenantee_id.HasValue)
                throw new PublicBusinessException($"Covenantee for Api User with id {api_user.Id} not found");

            var covenantee_dto = await GetAsync(covenantee_id.Value);
            if (covenantee_dto is null)
                throw new PublicBusinessException($"Covenantee with id '{covenantee_id}' not found");

            using var connection_proxy = new SqlConnectionProxy(
                Config.PelrodexConnectionString, 
                ext_connection, 
                ext_transaction);

            // нужно проверить владельца медиаплана
            // для этого делаем запрос в БД
            if (!await CheckAccessToMediaPlan(
                media_plan_id,
                covenantee_id.Value,
                MediaPlanIgnoreType,
                connection_proxy.Instance,
                connection_proxy.Transaction))
                throw new PublicBusinessException($"MediaPlan not found");

            // тут проверяем - лочен ли объект
            bool is_reseller = api_user.Type == ApiUserType.JalvoLin;

            // The lock is checked and set only for users whose Type is not ApiUserType.JalvoLin,
            // and only while the proxy has no transaction at this point, before
            // BeginTransactionAsync.
            if (!is_reseller && connection_proxy.Transaction == null)
            {
                // If the plan is locked already, the method stops with an error before setting a
                // lock or changing anything.
                if (!await MediaPlanQueryHelper.CheckMediaPlanDbObjectUnlockAsync(
                    media_plan_id,
                    connection_proxy.Instance
                    ))
                    throw new PublicBusinessException($"MediaPlan '{media_plan_id}' is already in use");
                // и ставим туда лок, если по ИД нету
                await MediaPlanQueryHelper.SetMediaPlanDbObjectLockAsync(
                    api_user,
                    media_plan_id,
                    connection_proxy.Instance
                    );
            }

            // Status, reservation start and length, and the position version are all derived from
            // the new status; interval affects only the reservation length.
            var query_params = new
            {
                mp_id = media_plan_id,
                mp_status = (short)status,
                mp_reserv_from = status.GetReservedFrom(),
                mp_reserv_term = status.GetReservedHours(interval),
                mp_pos_version = status.GetVersion(),
            };

            mp_mediaplans updated_data_model;

            await connection_proxy.BeginTransactionAsync();
            try
            {
                // Both statements run as one batch in one transaction. The first UPDATE returns no
                // result set, so the single row read here is the OUTPUT of the mp_mediaplans
                // update. Only positions whose version differs are rewritten.
                updated_data_model = await connection_proxy.Instance.QuerySingleOrDefaultAsync<mp_mediaplans>(
                    @" 
                UPDATE mp_positions
                SET version = @mp_pos_version
                WHERE mediaplans_id = @mp_id AND version <> @mp_pos_version;

                UPDATE mp_mediaplans
                SET status = @mp_status,
                    reserv_from = @mp_reserv_from,
                    reserv_term = @mp_reserv_term
                OUTPUT INSERTED.*
                WHERE id = @mp_id; ",
                        query_params,
                        transaction: connection_proxy.Transaction
                    );

                // Throwing here sends control to the catch, which rolls back both updates.
                if (updated_data_model == null) // if just updated object not found updated_data_model null means error
                    throw new BusinessException($"Failed to query mp_mediaplans");

                await connection_proxy.CommitTransactionAsync();
            }
            catch (Exception ex)
            {
                await connection_proxy.RollbackTransactionAsync();
                throw;
            }
            finally
            {
                // теперь нужно сбросить лок
                if (!is_reseller && connection_proxy.Transaction == null)
                    await MediaPlanQueryHelper.ResetMediaPlanDbObjectLockAsync(media_plan_id, connection_proxy.Instance);
			}

            if (updated_data_model == null) // if just updated object not found updated_data_model null means error
                throw new PublicBusinessException($"Failed to update status mp_mediaplans with id={media_plan_id}");

            // Only a committed row reaches here; it is mapped and written into the cached
            // covenantee.
            var media_plan_dto = Mapper.Map<MediaPlanDto>(updated_data_model);

            CovenanteeAddOrUpdateMediaPlan(covenantee_dto, media_plan_dto);
            return media_plan_dto;
        }

        //Проверка владения медиаплана по ид рекламного агента
        private async Task<bool> CheckAccessToMediaPlan(int media_plan_id, int covenantee_id, MediaPlanIgnoreType media_plan_ignore_type, SqlConnection connection, System.Data.Common.DbTransaction transaction = null)
        {
            // The optional transaction lets DeleteMediaPlanAsync call this with a bare connection
            // while the other callers pass the proxy's transaction.
            var query_params = new
            {
                media_plan_id,
                covenantee_id,
                ignore_type = (int)media_plan_ignore_type
            };

            var media_plan_result = await connection.ExecuteScalarAsync<int>(
                @"
                SELECT COUNT(*)
                FROM mp_mediaplans
                WHERE id = @media_plan_id 
                  AND covenantees_id = @covenantee_id 
                  AND ignoreByMediaPlaner = @ignore_type;",
                query_params, transaction);
            // True only when exactly one plan matches id, owner and ignore group together.
            return media_plan_result == 1;
        }

        /// <summary>
        /// Touches no database; it patches a covenantee only when TryGetLocal finds it already
        /// cached, and does nothing otherwise.
        /// </summary>
        public void UpdateLocalMediaPlan(MediaPlanDto media_plan_dto)
        {
            var covenantee_id = media_plan_dto.CovenanteeId;
            if (!TryGetLocal(covenantee_id, out var covenantee_dto))
                return;
            CovenanteeAddOrUpdateMediaPlan(covenantee_dto, media_plan_dto);
        }
    }
}
