/*
 * Implements media plan storage and reads on top of three caches. Every operation first resolves
 * the API client id to an expanded API user and requires that user to have a covenantee. It then
 * hands plan create, read, update, delete and status changes to the covenantee cache, and spot
 * reads and edits to the plan-positions cache. Public overloads pass null connection and
 * transaction to overloads that accept them, so a caller can supply an open SQL connection and
 * transaction to forward into the cache calls. The injected caches are the only state the class
 * holds.
 */
#region using System

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using CommonUtils.Extensions;
using Microsoft.Data.SqlClient;
using System.Linq;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;

#endregion

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class MediaPlanCacheRepository : IMediaPlanRepository
    {
        /// <summary>
        /// Protected so subclasses can reach it; every method uses it to map the incoming
        /// api_client_id to the API user and its covenantee.
        /// </summary>
        protected readonly ApiUserExpandedCache ApiUserCache;

        private readonly CovenanteeIncludeMpCache _covenanteeCache;

        private readonly MpIncludeMpPosCache _mpIncludeMpPosCache;

        /// <summary>
        /// Stores the three caches as given, with no null checks, so a null argument only fails
        /// when a method first uses that cache.
        /// </summary>
        public MediaPlanCacheRepository(ApiUserExpandedCache api_user_cache,
            CovenanteeIncludeMpCache covenantee_cache,
            MpIncludeMpPosCache mp_include_mp_pos_cache)
        {
            ApiUserCache = api_user_cache;
            _covenanteeCache = covenantee_cache;
            _mpIncludeMpPosCache = mp_include_mp_pos_cache;
        }

        /// <summary>
        /// Convenience overload that runs creation with no outer connection or transaction.
        /// </summary>
        public Task<MediaPlanDto> CreateMediaPlanAsync(int api_client_id, MediaPlanDto media_plan,
            int? interval, bool check_unique_name) =>
            CreateMediaPlanAsync(api_client_id, media_plan, interval, check_unique_name, null, null);

        /// <summary>
        /// Checks run in a fixed order before anything is written: user exists, covenantee set,
        /// network set, then the requested schedule belongs to the user. The first failure throws
        /// PublicBusinessException. For example, if the user's schedules hold ScheduleId 5 with
        /// TariffScaleId 12 and the plan asks for ScheduleId 5, TariffScalesId becomes 12. A
        /// ScheduleId of 7 throws "Incorrect ScheduleId".
        /// </summary>
        public async Task<MediaPlanDto> CreateMediaPlanAsync(int api_client_id, MediaPlanDto media_plan, 
            int? interval,
            bool check_unique_name, 
            SqlConnection connection,
            DbTransaction transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, null, null);
            if (api_user is null)
            {
                throw new PublicBusinessException("Api User was not found");
            }

            if (api_user.CovenanteeId is null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} has no Covenantee");
            }
            if (api_user.NetworkId is null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} was no Network");
            }

            var covenantee_id = api_user.CovenanteeId.Value;
            var schedule = api_user.ApiUserSchedules.FirstOrDefault(x =>
                x.ScheduleId == media_plan.ScheduleId);
            if (schedule is null)
            {
                throw new PublicBusinessException("Incorrect ScheduleId");
            }

            // The passed DTO is changed in place, so the caller's object carries these
            // server-chosen values even if the later cache call fails. The owning user id comes
            // from the covenantee record loaded with the API user.
            media_plan.UserId = api_user.Covenantee.UserId;
            media_plan.TariffScalesId = schedule.TariffScaleId;
            media_plan.CovenanteeId = covenantee_id;
            // Local server time, not UTC.
            media_plan.CreationDate = DateTime.Now;
            media_plan.NetworkId = api_user.NetworkId.Value;
            // Payment way and estimates check mode are always overwritten with these fixed values,
            // whatever the client sent.
            media_plan.PaymentWay = (short)PaymentWay.PerSec;
            media_plan.ForceSimplifiedStateCheckMode = (int)EstimatesStateCheckMode.NoEstimates;

            // Only the covenantee id is passed on, so the new plan is filed under the API user's
            // own covenantee.
            return await _covenanteeCache
                .CreateMediaPlanAsync(covenantee_id, media_plan, interval, check_unique_name, connection, 
                    transaction);
        }

        /// <summary>
        /// Returns an empty sequence, not null, when the covenantee is missing from the cache or
        /// has no plans.
        /// </summary>
        public async Task<IEnumerable<MediaPlanDto>> ReadMediaPlansAsync(int api_client_id)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, null, null);
            // One null-conditional check covers both a missing user and a user without a
            // covenantee, and both give the same error.
            if (api_user?.CovenanteeId is null)
            {
                throw new PublicBusinessException("Api User was not found");
            }

            var covenantee = await _covenanteeCache.GetAsync(api_user.CovenanteeId.Value, null, null);
            // ToList builds a new list from the dictionary's values, so callers iterate a snapshot
            // rather than the cached collection.
            return covenantee?.MediaPlans is null || !covenantee.MediaPlans.Any()
                ? Enumerable.Empty<MediaPlanDto>()
                : covenantee.MediaPlans.Values.ToList();
        } 

        public Task<MediaPlanDto> ReadMediaPlanAsync(int api_client_id, int id) => 
            ReadMediaPlanAsync(api_client_id, id, null, null);

        /// <summary>
        /// The id is looked up only among the current user's covenantee plans, so an id that
        /// belongs to another covenantee returns null.
        /// </summary>
        protected async Task<MediaPlanDto> ReadMediaPlanAsync(int api_client_id, int id, 
            SqlConnection connection, DbTransaction transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, connection, transaction);
            if (api_user?.CovenanteeId is null)
            {
                throw new PublicBusinessException("Api User was not found");
            }

            var covenantee = await _covenanteeCache.GetAsync(api_user.CovenanteeId.Value, connection, transaction);
            // Returns null when the covenantee or the plan id is absent.
            return covenantee?.MediaPlans is null || !covenantee.MediaPlans.Any() 
                ? null
                : covenantee.MediaPlans.TryGetValue(id, out var value) ? value : null;
        }      

        public Task<MediaPlanDto> UpdateMediaPlanAsync(int api_client_id, MediaPlanDto media_plan, bool check_unique_name) =>
            UpdateMediaPlanAsync(api_client_id, media_plan, check_unique_name, null, null);

        /// <summary>
        /// Only the covenantee id is resolved here. Fields on the incoming plan are not filled in
        /// as they are on creation, and the cache receives the DTO as sent.
        /// </summary>
        protected async Task<MediaPlanDto> UpdateMediaPlanAsync(int api_client_id, MediaPlanDto media_plan, 
            bool check_unique_name, SqlConnection connection, DbTransaction transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, null, null);
            if (api_user?.CovenanteeId is null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} was not found");
            }

            var covenantee_id = api_user.CovenanteeId.Value;
            return await _covenanteeCache.UpdateMediaPlanAsync(covenantee_id, media_plan, check_unique_name,
                connection, transaction);
        }

        /// <summary>
        /// Returns whatever success flag the covenantee cache reports. The lookup is scoped by
        /// covenantee id, so only that covenantee's plans are targeted.
        /// </summary>
        public async Task<bool> DeleteMediaPlanAsync(int api_client_id, int media_plan_id)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, null, null);
            if (api_user?.CovenanteeId is null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} was not found");
            }

            var covenantee_id = api_user.CovenanteeId.Value;
            return await _covenanteeCache.DeleteMediaPlanAsync(covenantee_id, media_plan_id);
        }

        /// <summary>
        /// Passes the whole API user to the cache rather than just the covenantee id. The optional
        /// connection and transaction default to null for callers without one.
        /// </summary>
        public async Task<MediaPlanDto> ChangeMediaPlanStatusAsync(int api_client_id, int media_plan_id, 
            MediaPlanStatus status, int? interval, 
            SqlConnection connection = null, DbTransaction transaction = null)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, connection, transaction);
            if (api_user?.CovenanteeId is null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} was not found");
            }
            return await _covenanteeCache
                .UpdateMediaPlanStatusAsync(api_user, media_plan_id, status, interval, connection, transaction);
        }

        public Task<IEnumerable<Spot>> ReadMediaPlanSpotsAsync(int api_client_id, int media_plan_id,
            DateTime? start_time, DateTime? end_time) =>
            ReadMediaPlanSpotsAsync(api_client_id, media_plan_id, start_time, end_time, null, null);

        protected async Task<IEnumerable<Spot>> ReadMediaPlanSpotsAsync(int api_client_id, int media_plan_id, 
            DateTime? start_time, DateTime? end_time,
            SqlConnection connection, DbTransaction transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, connection, transaction);
            if (api_user?.CovenanteeId is null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} was not found");
            }

            // A missing bound becomes open-ended, so with no start and no end every spot from
            // DateTime.MinValue to DateTime.MaxValue is requested. A given bound is normalised
            // through DateWithHour first.
            var start = start_time?.DateWithHour() ?? DateTime.MinValue;
            var end = end_time?.DateWithHour() ?? DateTime.MaxValue;
            
            return await _mpIncludeMpPosCache.GetMpSpots(api_user, media_plan_id, start, end, 
                connection: connection, transaction: transaction); 
        }   
        
        public Task<GroupUpdateResult<Spot>> UpdateMediaPlanSpotsAsync(int api_client_id, int schedule_id, int media_plan_id, List<Spot> spots,
            DateTime? start_time, DateTime? end_time) =>
            UpdateMediaPlanSpotsAsync(api_client_id, schedule_id, media_plan_id, spots, start_time, end_time, null, null);

        /// <summary>
        /// Spots are saved against the given schedule and plan. The result is a GroupUpdateResult
        /// from the positions cache, not a single spot.
        /// </summary>
        protected async Task<GroupUpdateResult<Spot>> UpdateMediaPlanSpotsAsync(int api_client_id, int schedule_id, int media_plan_id, List<Spot> spots,
            DateTime? start_time, DateTime? end_time, SqlConnection connection, DbTransaction transaction)
        {
            var api_user = await ApiUserCache.GetAsync(api_client_id, null, null);
            if (api_user?.CovenanteeId == null)
            {
                throw new PublicBusinessException($"Api User with id {api_user} was not found");
            }
            // The edit window comes from the helper, which works from the API user and the
            // requested bounds. This differs from reading spots, where missing bounds simply
            // become MinValue and MaxValue.
            var (start, end) = ApiUserDtoConfigHelper.GetSpotEditRange(api_user, start_time, end_time);

            return await _mpIncludeMpPosCache.UpdateMpSpots(
                api_user, schedule_id, media_plan_id, spots, 
                start, end, connection, transaction);
        }
    }
}
