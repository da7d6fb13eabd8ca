/*
 * Manages media plans that are tied to players and player profiles, on top of the shared media
 * plan cache repository. Every public entry point first resolves the API user from the cache and
 * rejects users without a covenantee id. Most entry points then check access to the plan before
 * reading or writing. Player and profile links live in two link tables and are updated by diffing
 * stored rows against validated requested ids. The full create and update flows run the plan, spot
 * and link steps on one connection and transaction. On failure they roll back and evict the
 * covenantee and plan from both caches.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using CommonUtils.Helpers.Collections;
using Dapper;
using DataUtils.Common.Sql;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.RPs;
using MediaIntegration.Infrastructure.Repositories.NoCacheRepositories.Helpers;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class PlayerMediaPlanCacheRepository : MediaPlanCacheRepository, IPlayerMediaPlanRepository
    {
        private readonly MpIncludePlayerMpPosCache _mpIncludeMpPosCache;

        private readonly CovenanteeIncludePlayerMpCache _covenanteeCache;

        private readonly ApiServiceConfig _config;
        
        /// <summary>
        /// The same cache instances go to the base class and into these fields, so the base class
        /// and RemoveFromCaches evict entries in the same caches.
        /// </summary>
        public PlayerMediaPlanCacheRepository(
            ApiUserExpandedCache api_user_cache, 
            CovenanteeIncludePlayerMpCache covenantee_cache, 
            MpIncludePlayerMpPosCache mp_include_mp_pos_cache, 
            ApiServiceConfig config) : base(api_user_cache, covenantee_cache, mp_include_mp_pos_cache)
        {
            _mpIncludeMpPosCache = mp_include_mp_pos_cache;
            _covenanteeCache = covenantee_cache;
            
            _config = config;
        }

        public async Task<GroupUpdateResult<Spot>> AddMediaPlanSpotsAsync(int api_client_id, int schedule_id, int media_plan_id, 
            List<Spot> spots)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id);
            // The pattern matches both a missing user and a user whose CovenanteeId is null, and
            // both are reported as not found.
            if (api_user is not {CovenanteeId: not null})
                throw new PublicBusinessException($"Api User with id {api_client_id} was not found");
            
            // Neither bound is passed, so the editable spot range comes only from the user's own
            // settings.
            var (edit_start_date, edit_end_date) = ApiUserDtoConfigHelper.GetSpotEditRange(api_user, null, null);
            
            // Spots are written through the plan cache with that range, and its result is returned
            // unchanged.
            var update_result = await _mpIncludeMpPosCache.AddMpSpots(api_user, schedule_id, media_plan_id, spots, edit_start_date, edit_end_date);

            return update_result;
        }

        public async Task<MediaPlanToPlayerAndProfilesDto> GetMediaPlanToPlayerAndProfilesDtoAsync(int api_client_id, int mediaplan_id, SqlConnection ext_connection, DbTransaction ext_transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id);
            if (api_user is not {CovenanteeId: not null})
                throw new PublicBusinessException($"Api User with id {api_client_id} was not found");

            // The proxy is given the caller's connection and transaction, which lets the full
            // create and update flows run this inside their own transaction; it is disposed when
            // the method returns.
            using var db_wrapper = new SqlConnectionProxy(_config.PelrodexConnectionString, ext_connection, ext_transaction);
            
            // Access is checked for the covenantee rather than the client id, and planner-ignored
            // plans are filtered by MediaPlanIgnoreType. A denied plan gets the same "not found"
            // message as a missing one.
            var has_access =
                await MpIncludeMpPosCache.CheckAccessToMediaPlan(mediaplan_id, 
                    api_user.CovenanteeId.Value,
                    MediaPlanIgnoreType.IgnoreByMediaPlanner, 
                    db_wrapper.Instance, 
                    db_wrapper.Transaction);
                
            if (!has_access)
                throw new PublicBusinessException("Mediaplan not found");

            var result = await ReadMediaPlanToPlayerAndProfilesDtoAsync(mediaplan_id, db_wrapper.Instance, db_wrapper.Transaction);

            return result;
        }

        /// <summary>
        /// The public overload passes null for the connection and transaction, so the proxy has no
        /// outer transaction to join.
        /// </summary>
        public Task<MediaPlanToPlayerAndProfilesDto> UpdateMediaPlanToPlayerAndProfilesDtoAsync(int api_client_id, MediaPlanToPlayerAndProfilesDto new_state)
        {
            return UpdateMediaPlanToPlayerAndProfilesDtoAsync(api_client_id, new_state, null, null);
        }

        private async Task<MediaPlanToPlayerAndProfilesDto> UpdateMediaPlanToPlayerAndProfilesDtoAsync(int api_client_id, MediaPlanToPlayerAndProfilesDto new_state, SqlConnection ext_connection, DbTransaction ext_transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id);
            if (api_user is not {CovenanteeId: not null})
                throw new PublicBusinessException($"Api User with id {api_client_id} was not found");

            using var db_wrapper = new SqlConnectionProxy(_config.PelrodexConnectionString, ext_connection, ext_transaction);
            
            var has_access =
                await MpIncludeMpPosCache.CheckAccessToMediaPlan(new_state.MediaPlanId, 
                    api_user.CovenanteeId.Value,
                    MediaPlanIgnoreType.IgnoreByMediaPlanner, 
                    db_wrapper.Instance, 
                    db_wrapper.Transaction);
                
            if (!has_access)
                throw new PublicBusinessException("Mediaplan not found");

            // The transaction begins only after the access check, so a denied request never opens
            // it.
            await db_wrapper.BeginTransactionAsync();

            try
            {
                var current_state = await ReadMediaPlanToPlayerAndProfilesDtoAsync(new_state.MediaPlanId, db_wrapper.Instance, db_wrapper.Transaction);
                
                // Requested ids are first narrowed by PlayersQueryHelper to those valid for this
                // client, so unknown ids are dropped rather than inserted.
                var profiles = await PlayersQueryHelper.GetValidPlayerProfileIds(api_client_id, new_state.PlayerProfileIds, db_wrapper.Instance, db_wrapper.Transaction);
                // Except is set based. It yields distinct ids, so duplicates in the request are
                // inserted once. Example: stored {1,2,3} and validated {2,3,4,4} give remove {1}
                // and add {4}.
                var profiles_to_remove = current_state.PlayerProfileIds.Except(profiles).ToList();
                var profiles_to_add = profiles.Except(current_state.PlayerProfileIds).ToList();
                
                var players = await PlayersQueryHelper.GetValidPlayerIds(api_client_id, new_state.PlayerIds, db_wrapper.Instance, db_wrapper.Transaction);
                var players_to_remove = current_state.PlayerIds.Except(players).ToList();
                var players_to_add = players.Except(current_state.PlayerIds).ToList();

                if (profiles_to_remove.Any())
                {
                    // Dapper expands IN @ids into one parameter per id, and SQL Server caps a
                    // command at 2100 parameters. Batches of 2000 plus mediaPlanId stay under
                    // that.
                    foreach (var profile_batch in profiles_to_remove.ToChunk(2000))
                    {
                        await db_wrapper.Instance.ExecuteAsync(@"
                        DELETE FROM dmdb_PlayerProfile_MediaPlan 
                        WHERE playerProfileId IN @ids AND mediaPlanId = @mediaPlanId;", new
                        {
                            ids = profile_batch,
                            mediaPlanId = new_state.MediaPlanId
                        }, db_wrapper.Transaction);
                        
                    }
                }

                if (profiles_to_add.Any())
                {
                    var player_profiles_add = profiles_to_add
                        .Select(x => new DataModels.dmdb_PlayerProfile_MediaPlan()
                        {
                            mediaPlanId = new_state.MediaPlanId,
                            playerProfileId = x
                        }).ToList();
                        
                    // Passing a list of rows makes Dapper run the INSERT once per element, so no
                    // batching is needed here.
                    await db_wrapper.Instance.ExecuteAsync(@"
                        INSERT INTO dmdb_PlayerProfile_MediaPlan (playerProfileId, mediaPlanId) 
                        VALUES (@playerProfileId, @mediaPlanId);", player_profiles_add, db_wrapper.Transaction);
                }
                
                if (players_to_remove.Any())
                {
                    foreach (var player_batch in players_to_remove.ToChunk(2000))
                    {
                        await db_wrapper.Instance.ExecuteAsync(@"
                        DELETE FROM dmdb_Player_MediaPlan 
                        WHERE playerId IN @ids AND mediaPlanId = @mediaPlanId;", new
                        {
                            ids = player_batch,
                            mediaPlanId = new_state.MediaPlanId
                        }, transaction: db_wrapper.Transaction);
                    }
                }

                if (players_to_add.Any())
                {
                    var player_ids_add = players_to_add
                        .Select(x => new DataModels.dmdb_Player_MediaPlan()
                        {
                            mediaPlanId = new_state.MediaPlanId,
                            playerId = x
                        }).ToList();
                        
                    await db_wrapper.Instance.ExecuteAsync(@"
                INSERT INTO dmdb_Player_MediaPlan (playerId, mediaPlanId) 
                VALUES (@playerId, @mediaPlanId);", player_ids_add, db_wrapper.Transaction);
                }

                // All deletes and inserts for profiles and players are committed together; any
                // failure rolls all of them back.
                await db_wrapper.CommitTransactionAsync();
            }
            catch (Exception)
            {
                await db_wrapper.RollbackTransactionAsync();
                throw;
            }

            // The returned state is read again from the tables instead of built from the diff, so
            // it shows only ids that passed validation.
            var new_current_state = await ReadMediaPlanToPlayerAndProfilesDtoAsync(new_state.MediaPlanId, db_wrapper.Instance, db_wrapper.Transaction);

            return new_current_state;
        }
        
        /// <summary>
        /// Returns empty lists when the plan has no links; the id is echoed back even if no such
        /// plan exists.
        /// </summary>
        private static async Task<MediaPlanToPlayerAndProfilesDto> ReadMediaPlanToPlayerAndProfilesDtoAsync(int id, SqlConnection connection, DbTransaction transaction)
        {
            var dto_sql = @"
                SELECT playerProfileId FROM dmdb_PlayerProfile_MediaPlan 
                WHERE mediaPlanId = @mediaPlanId;
                
                SELECT playerId FROM dmdb_Player_MediaPlan
                WHERE mediaPlanId = @mediaPlanId;";

            using var query_multiple = await connection.QueryMultipleAsync(
                dto_sql, new
                {
                    mediaPlanId = id
                }, transaction);

            // Result sets must be read in the order of the SELECTs: profiles first, then players.
            var player_profile_ids = query_multiple.Read<int>().ToList();
            var player_ids = query_multiple.Read<int>().ToList();

            return new MediaPlanToPlayerAndProfilesDto()
            {
                MediaPlanId = id,
                PlayerProfileIds = player_profile_ids,
                PlayerIds = player_ids,
            };
        }
        
        /// <summary>
        /// The optional start and end times only bound the spot query; plan and link data are read
        /// in full.
        /// </summary>
        public async Task<PlayerMediaPlanFullInfoDto> GetMediaPlanFullAsync(int api_client_id, int mediaplan_id, 
            DateTime? start_time, DateTime? end_time)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id);
            if (api_user is not {CovenanteeId: not null})
                throw new PublicBusinessException($"Api User with id {api_client_id} was not found");

            await using var connection = new SqlConnection(_config.PelrodexConnectionString);

            await connection.OpenAsync();
            
            var has_access =
                await MpIncludeMpPosCache.CheckAccessToMediaPlan(mediaplan_id, 
                    api_user.CovenanteeId.Value,
                    MediaPlanIgnoreType.IgnoreByMediaPlanner, 
                    connection, 
                    null);
                
            if (!has_access)
                throw new PublicBusinessException("Mediaplan not found");
            
            // The reads share one transaction, which is rolled back on success as well. Nothing
            // done inside it is kept.
            await using var transaction = await connection.BeginTransactionAsync();

            try
            {
                var result_media_plan = await ReadMediaPlanAsync(api_client_id, mediaplan_id, connection, transaction);
                var result_media_plan_spots = await ReadMediaPlanSpotsAsync(api_client_id, mediaplan_id, start_time, end_time, connection, transaction);
                // Runs the user lookup and access check a second time, now on the shared
                // connection and transaction.
                var media_plan_to_player_and_profiles_dto = await GetMediaPlanToPlayerAndProfilesDtoAsync(api_client_id, mediaplan_id, connection, transaction);

                var media_plan_full_dto = new PlayerMediaPlanFullInfoDto()
                {
                    MediaPlan = result_media_plan,
                    Spots = result_media_plan_spots.ToList(),
                    MediaPlanToPlayerAndProfiles = media_plan_to_player_and_profiles_dto
                };
                
                await transaction.RollbackAsync();
                
                return media_plan_full_dto;
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Plan, spots and links are created in one transaction. No access check runs first, since
        /// the plan does not exist yet.
        /// </summary>
        public async Task<PlayerMediaPlanFullResultDto> CreateMediaPlanFullAsync(int api_client_id,
            PlayerMediaPlanFullInfoDto media_plan_full_dto, int? interval, bool check_unique_name)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id);
            if (api_user is not {CovenanteeId: not null})
                throw new PublicBusinessException($"Api User with id {api_client_id} was not found");

            await using var connection = new SqlConnection(_config.PelrodexConnectionString);

            await connection.OpenAsync();

            await using var transaction = await connection.BeginTransactionAsync();

            // Stays 0 if plan creation fails, and the cache eviction in the catch then uses 0.
            var media_plan_id = 0;
            
            try
            {
                media_plan_full_dto.MediaPlan.Status = media_plan_full_dto.MediaPlan.Status;

                // The new plan supplies both the id and the schedule id used by the following
                // steps.
                var result_media_plan = await CreateMediaPlanAsync(api_client_id, media_plan_full_dto.MediaPlan, interval, check_unique_name, connection, transaction);
                
                media_plan_id = result_media_plan.Id;
                
                // Every spot's MediaPlanId is set to the new media plan id before the spots are
                // saved, so any MediaPlanId sent by the caller is overwritten.
                media_plan_full_dto.Spots.ForEach(x => x.MediaPlanId = media_plan_id);

                var schedule_id = result_media_plan.ScheduleId;
                
                // Null start and end times leave the spot range to the spot update's defaults.
                var spots_result = await UpdateMediaPlanSpotsAsync(api_client_id, schedule_id, media_plan_id, media_plan_full_dto.Spots, null, null, connection, transaction);

                // Any MediaPlanId sent for the links is overwritten with the new plan's id.
                media_plan_full_dto.MediaPlanToPlayerAndProfiles.MediaPlanId = media_plan_id;
                
                var media_plan_to_player_and_profiles_result =
                    await UpdateMediaPlanToPlayerAndProfilesDtoAsync(api_client_id, media_plan_full_dto.MediaPlanToPlayerAndProfiles, connection, transaction);

                var media_plan_full_result_dto = new PlayerMediaPlanFullResultDto()
                {
                    MediaPlan = result_media_plan,
                    Spots = spots_result,
                    MediaPlanToPlayerAndProfiles = media_plan_to_player_and_profiles_result,
                };

                // Commit happens only after all three steps succeed, so a partly created plan is
                // never kept.
                await transaction.CommitAsync();

                return media_plan_full_result_dto;
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                RemoveFromCaches(api_user.CovenanteeId.Value, media_plan_id);
                throw;
            }
        }
        
        /// <summary>
        /// Plan fields, status, spots and links are updated in one transaction. Access and lock
        /// checks run first, outside it.
        /// </summary>
        public async Task<PlayerMediaPlanFullResultDto> UpdateMediaPlanFullAsync(
            int api_client_id,
            PlayerMediaPlanFullDto media_plan_full_dto ,
            int? interval, 
            bool check_unique_name, 
            DateTime? start_time, DateTime? end_time)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id);
            if (api_user is not {CovenanteeId: not null})
                throw new PublicBusinessException($"Api User with id {api_client_id} was not found");

            var mediaplan_id = media_plan_full_dto.MediaPlan.Id;

            await using var connection = new SqlConnection(_config.PelrodexConnectionString);

            await connection.OpenAsync();
            
            var has_access =
                await MpIncludeMpPosCache.CheckAccessToMediaPlan(mediaplan_id, 
                    api_user.CovenanteeId.Value,
                    MediaPlanIgnoreType.IgnoreByMediaPlanner, 
                    connection,
                    null);
                
            if (!has_access)
                throw new PublicBusinessException($"Mediaplan not found");
            
            // A plan that is locked as in use is rejected before any transaction is opened.
            var is_unlocked = await MediaPlanQueryHelper.CheckMediaPlanDbObjectUnlockAsync(mediaplan_id, connection, null);
            if (!is_unlocked)
                throw new PublicBusinessException($"MediaPlan '{mediaplan_id}' is already in use");

            await using var transaction = await connection.BeginTransactionAsync();
            
            try
            {
                await UpdateMediaPlanAsync(api_client_id, media_plan_full_dto.MediaPlan,
                    check_unique_name, connection, transaction);

                // Status is changed after the field update, and its result supplies the schedule
                // id and the plan returned to the caller.
                var result_media_plan_status = await ChangeMediaPlanStatusAsync(api_client_id, mediaplan_id, media_plan_full_dto.Status, interval, connection, transaction);
                
                var schedule_id = result_media_plan_status.ScheduleId;
                
                var spots_result = await UpdateMediaPlanSpotsAsync(api_client_id, schedule_id, result_media_plan_status.Id, media_plan_full_dto.Spots, start_time, end_time, connection, transaction);

                // Only an unset (0) link plan id is filled in. A nonzero id is kept and is
                // access-checked on its own in the link update.
                if (media_plan_full_dto.MediaPlanToPlayerAndProfiles.MediaPlanId == 0) 
                    media_plan_full_dto.MediaPlanToPlayerAndProfiles.MediaPlanId = mediaplan_id;
                
                var media_plan_to_player_and_profiles_result =
                    await UpdateMediaPlanToPlayerAndProfilesDtoAsync(api_client_id, media_plan_full_dto.MediaPlanToPlayerAndProfiles, connection, transaction);

                var media_plan_full_result_dto = new PlayerMediaPlanFullResultDto()
                {
                    MediaPlan = result_media_plan_status,
                    Spots = spots_result,
                    MediaPlanToPlayerAndProfiles = media_plan_to_player_and_profiles_result
                };

                await transaction.CommitAsync();

                return media_plan_full_result_dto;
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                // The caches may already hold state written inside the rolled-back transaction, so
                // both entries are evicted.
                RemoveFromCaches(api_user.CovenanteeId.Value, mediaplan_id);
                throw;
            }
        }

        /// <summary>
        /// The steps inside a rolled back transaction have already put their plan into the caches;
        /// dropping it there makes the next read come from the database.
        /// </summary>
        private void RemoveFromCaches(int covenantee_id, int media_plan_id)
        {
            // Both the covenantee entry and the plan entry are evicted, because either cache can
            // hold the plan.
            _covenanteeCache.RemoveFromCache(covenantee_id);
            _mpIncludeMpPosCache.RemoveFromCache(media_plan_id);
        }
    }
}
