/*
 * Removes a media item's future spots from a covenantee's media plans whose ignoreByMediaPlaner
 * flag is 1, and reports, for a set of media items, whether they sit in current or upcoming plans.
 * The removal path works inside one transaction. It reads the matching position rows, optionally
 * narrows them to the requested plans, deletes the rows in chunks and recomputes each touched
 * plan's begin and end dates. Only after the commit does it evict those plans from two in-memory
 * caches. The stat path reads plans that end today or later and folds them into one pair of flags
 * per item.
 */
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using CommonUtils.Helpers.Collections;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.RPs;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;

namespace MediaIntegration.Infrastructure.Repositories.NoCacheRepositories
{
    public class MediaItemNoCacheRepository : IMediaItemNoCacheRepository
    {
        private readonly ApiServiceConfig _config;
        /// <summary>
        /// Both caches are touched only after a successful commit, so cached plans are dropped only
        /// for changes that persisted.
        /// </summary>
        private readonly CovenanteeIncludePlayerMpCache _covenanteeIncludePlayerMpCache;
        private readonly MpIncludePlayerMpPosCache _mpIncludePlayerMpPosCache;
        private readonly IMapper _mapper;

        public MediaItemNoCacheRepository(
            ApiServiceConfig config,
            CovenanteeIncludePlayerMpCache covenantee_include_player_mp_cache,
            MpIncludePlayerMpPosCache mp_include_player_mp_pos_cache,
            IMapper mapper)
        {
            _config = config;
            _covenanteeIncludePlayerMpCache = covenantee_include_player_mp_cache;
            _mpIncludePlayerMpPosCache = mp_include_player_mp_pos_cache;
            _mapper = mapper;
        }

        /// <summary>
        /// A null or empty media_plan_ids means every matching plan is processed. For example, if
        /// plans 5, 7 and 9 are requested and rows exist only for 5 and 7, then 5 and 7 end up in
        /// UpdatedItems and 9 in RejectedItems as NotFound.
        /// </summary>
        public async Task<GroupUpdateResult<int>> RemoveRelativeMediaItemSpotsAsync(int covenantee_id, int ph_id, DateTime start_time, List<int> media_plan_ids = null)
        {
            var result = new GroupUpdateResult<int>();
            await using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                await connection.OpenAsync();
                await using (var transaction = await connection.BeginTransactionAsync())
                {
                    var media_plan_ids_to_update = new List<int>();
                    try
                    {
                        // Only positions dated strictly after start_time are returned, each paired
                        // with its plan and phonogram link.
                        var data_models = await GetRemoveSpotDataModels(covenantee_id, ph_id, start_time, connection, transaction);

                        if (media_plan_ids != null && media_plan_ids.Any())
                        {
                            data_models = data_models.Where(x => media_plan_ids.Contains(x.mp_mediaplans_id)).ToList();
                        }
                        
                        media_plan_ids_to_update.AddRange(data_models.Select(x => x.mp_mediaplans_id).Distinct());
                        
                        // Except also drops repeated requested ids, so each missing plan is
                        // rejected once, in ascending order.
                        media_plan_ids?.Except(media_plan_ids_to_update).OrderBy(x => x).ToList().ForEach(x => result.RejectedItems.Add(new RejectedItem<int>(x, ReasonType.NotFound, null)));

                        // With nothing to delete, the rollback leaves the database unchanged, and
                        // the caches are not touched; the result may still hold rejections.
                        if (!media_plan_ids_to_update.Any())
                        {
                            await transaction.RollbackAsync();
                            return result;
                        }

                        // Both deletes use the same row set read at the start within one
                        // transaction, so the plan links and positions are removed together or not
                        // at all; a link that positions up to start_time still use is kept.
                        await RemoveMpPhonograms(data_models, start_time, connection, transaction);
                        await RemoveMpPositions(data_models, connection, transaction);

                        // Dates are recomputed after both deletes so they reflect only the
                        // positions that remain; each plan gets its own local-time posted
                        // timestamp.
                        foreach (var media_plan_id in media_plan_ids_to_update)
                        {
                            var (mp_begin_date, mp_end_date) = await MediaPlanQueryHelper.GetMinMaxMpPosDateAsync(connection, transaction, media_plan_id);
                            var mp_posted_timestamp = DateTime.Now;

                            await MediaPlanQueryHelper.UpdateMpDatesAsync(connection, transaction, media_plan_id, mp_begin_date, mp_end_date, mp_posted_timestamp);
                        }
                        
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        // Any failure undoes the deletes and the date updates together, and the
                        // exception propagates before the cache eviction below runs.
                        await transaction.RollbackAsync();
                        throw;
                    }

                    var covenantee = await _covenanteeIncludePlayerMpCache.GetAsync(covenantee_id, null, null);
                    foreach (var media_plan_id in media_plan_ids_to_update)
                    {
                        result.UpdatedItems.Add(media_plan_id);
                        _mpIncludePlayerMpPosCache.RemoveFromCache(media_plan_id);
                        covenantee.MediaPlans.TryRemove(media_plan_id, out var _);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// One row of the stat query: id is the media item's id, and the dates are the range of one
        /// plan containing it.
        /// </summary>
        private class MediaItemMpStatDataModel
        {
            public int id { get; set; }
            public DateTime begin_date { get; set; }
            public DateTime end_date { get; set; }
        }

        /// <summary>
        /// One row per position to remove, with the plan and the phonogram link that shares its
        /// plan_number.
        /// </summary>
        private class RemoveSpotDataModel
        {
            public int mp_positions_id { get; set; }
            public int mp_mediaplans_id { get; set; }
            public int mp_phonograms_id { get; set; }
        }

        private static async Task<List<RemoveSpotDataModel>> GetRemoveSpotDataModels(
            int covenantee_id, int ph_id, DateTime start_time, System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null)
        {
            // A link matches once for every later position with its plan_number, so phonogram ids
            // repeat across rows and are deduplicated before deleting.
            const string qry = @"
                SELECT mp.id as mp_mediaplans_id, mp_ph.id as mp_phonograms_id, mp_pos.id as mp_positions_id
                FROM mp_positions as mp_pos
	                JOIN mp_mediaplans as mp ON mp.id = mp_pos.mediaplans_id
	                JOIN mp_phonograms as mp_ph ON mp.id = mp_ph.mediaplan_id AND mp_ph.plan_number = mp_pos.plan_number
                WHERE mp.ignoreByMediaPlaner = 1 AND mp.covenantees_id = @covenantee_id AND mp_ph.ph_id = @ph_id AND mp_pos.date > @start_time;
            ";
            return (await connection.QueryAsync<RemoveSpotDataModel>(qry, new {covenantee_id, ph_id, start_time}, transaction)).AsList();
        }

        private static async Task RemoveMpPhonograms(
            IEnumerable<RemoveSpotDataModel> data_models, DateTime start_time, System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null)
        {
            // A link survives when its plan still has a position with the same plan_number dated
            // at or before start_time. The deleted positions are all later than start_time, so
            // this check gives the same answer whether it runs before or after them.
            const string qry = @"DELETE FROM mp_phonograms WHERE id IN @ids AND NOT EXISTS (SELECT 1 FROM mp_positions as mp_pos
                WHERE mp_pos.mediaplans_id = mp_phonograms.mediaplan_id AND mp_pos.plan_number = mp_phonograms.plan_number AND mp_pos.date <= @start_time);";
            var ids = data_models.Select(x => x.mp_phonograms_id).Distinct().ToList();

            // Dapper expands IN @ids into one parameter per id, and SQL Server allows about 2100
            // parameters per command, so ids are sent in batches of 2000.
            foreach (var ids_chunk in ids.ToChunk(2000))
            {
                await connection.ExecuteAsync(qry, new { ids = ids_chunk, start_time }, transaction);
            }
        }

        private static async Task RemoveMpPositions(
            IEnumerable<RemoveSpotDataModel> data_models, System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null)
        {
            const string qry = "DELETE FROM mp_positions WHERE id IN @ids;";
            // Positions are unique per row already, but Distinct keeps the batches minimal; they
            // are chunked the same way.
            var ids = data_models.Select(x => x.mp_positions_id).Distinct().ToList();

            foreach (var ids_chunk in ids.ToChunk(2000))
            {
                await connection.ExecuteAsync(qry, new { ids = ids_chunk }, transaction);
            }
        }

        /// <summary>
        /// Returns exactly one stat per distinct requested id, sorted ascending. Items that are
        /// deleted, archived or in no plan ending today or later get both flags false.
        /// </summary>
        public async Task<IEnumerable<MediaItemMpStat>> GetMediaItemsMpStatAsync(int covenantee_id, IEnumerable<int> ph_ids)
        {
            // Today is read once at local midnight, so the SQL filter and the in-memory checks
            // agree on the same day.
            var today = DateTime.Today;
            // Duplicates are removed and the ids materialized, so the IN list and the fill-in loop
            // each see every id once.
            ph_ids = ph_ids.Distinct().ToList();
            await using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                const string qry = @"
                SELECT DISTINCT ph.id, mp.begin_date, mp.end_date
                FROM mp_mediaplans as mp
                    JOIN mp_phonograms mph on mp.id = mph.mediaplan_id
                    JOIN PH ph on mph.ph_id = ph.id
                WHERE ph.Deleted = 0 AND ph.Archive = 0 AND ph.id IN @ph_ids AND 
                    mp.covenantees_id = @covenantee_id AND mp.end_date >= @today; ";

                var query_result = (await connection.QueryAsync<MediaItemMpStatDataModel>(qry, new { covenantee_id, today, ph_ids })).ToList();
                
                // The SQL already dropped plans that ended before today, so each remaining plan is
                // either running or still ahead. For example, with today as day 10, a plan
                // spanning days 5–12 sets IncludedInActiveMp, and one starting on day 15 sets
                // IncludedInFutureMp; an item in both gets both flags.
                var ph_to_plan_stat = query_result
                                            .GroupBy(x => x.id)
                                            .Select(grouping => new MediaItemMpStat
                                                {
                                                    MediaItemId = grouping.Key,
                                                    IncludedInActiveMp = grouping.Any(x => x.begin_date <= today && today <= x.end_date),
                                                    IncludedInFutureMp = grouping.Any(x => x.begin_date > today),
                                                })
                                            .ToDictionary(x => x.MediaItemId, x => x);

                // Requested items that returned no rows are added with both flags false.
                foreach (var ph_id in ph_ids)
                {
                    if(!ph_to_plan_stat.ContainsKey(ph_id))
                    {
                        ph_to_plan_stat.Add(ph_id, new MediaItemMpStat{ MediaItemId = ph_id, IncludedInActiveMp = false, IncludedInFutureMp = false});
                    }
                }

                return ph_to_plan_stat.Values.OrderBy(x => x.MediaItemId).ToList();
            }
        }
    }
}
