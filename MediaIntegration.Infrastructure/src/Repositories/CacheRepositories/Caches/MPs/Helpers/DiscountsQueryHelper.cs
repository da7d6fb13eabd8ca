/*
 * Loads the discounts attached to a set of media plans and returns them grouped by plan. A single
 * joined query fills one row model per used discount, and Dapper maps its columns to the model's
 * properties by name. Each row is converted by ToDto, which turns the stored integer codes into
 * enums, and the results are then bucketed by media plan id.
 */
using CommonUtils.Helpers;
using Dapper;
using Microsoft.Data.SqlClient;
using MediaIntegration.Application.DtoModels.Mp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Common;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers
{
    /// <summary>
    /// Reads the discounts used by media plans and groups them per media plan.
    /// </summary>
    public static class DiscountsQueryHelper
    {
        /// <summary>
        /// Property names mirror the query's column names so that Dapper can bind them without a
        /// custom map; renaming a property or a selected column breaks that binding silently.
        /// </summary>
        private class UsedDiscountDataModel
        {
            public int Id { get; set; }
            public int mediaplans_id { get; set; }
            public bool discount_enabled { get; set; }

            public double manager_value_f { get; set; }
            /// <summary>
            /// Nullable because the type row comes through a left join and may be absent; ToDto
            /// relies on this to keep BaseId null instead of Unknown.
            /// </summary>
            public int? base_discount_id { get; set; }
            public int apply_type { get; set; }
            public int apply_method { get; set; }
            public int combination_type { get; set; }
        }

        /// <summary>
        /// Unknown enum codes become the Unknown member. A missing base discount stays null rather
        /// than Unknown.
        /// </summary>
        private static MpUsedDiscountDto ToDto(this UsedDiscountDataModel data_model)
        {
            var result = new MpUsedDiscountDto()
            {
                Id = data_model.Id,
                MediaplanId = data_model.mediaplans_id,
                Enabled = data_model.discount_enabled,
                Value = data_model.manager_value_f,
                BaseId = data_model.base_discount_id.HasValue
                    ? EnumHelper.ParseEnum(data_model.base_discount_id.Value, BaseDiscountId.Unknown)
                    : default(BaseDiscountId?),
                ApplyType = EnumHelper.ParseEnum(data_model.apply_type, DiscountApplyType.Unknown),
                ApplyMethodType = EnumHelper.ParseEnum(data_model.apply_method, DiscountApplyMethodType.Unknown),
                CombinationType = EnumHelper.ParseEnum(data_model.combination_type, DiscountCombinationType.Unknown)
            };

            return result;
        }

        /// <summary>
        /// Dapper expands mp_ids into one parameter per id for the IN clause. A null transaction
        /// runs the query outside any transaction.
        /// </summary>
        public static async Task<Dictionary<int, List<MpUsedDiscountDto>>> ReadMpUsedDiscountsAsync(
            List<int> mp_ids,
            SqlConnection connection,
            DbTransaction transaction = null)
        {
            // Only the discounts of the given media plans are read.
            string query = @"
                SELECT
                       ud.id, ud.mediaplans_id,
                       ud.discount_enabled, ud.manager_value_f,
                       dt.base_discount_id, ud.apply_type,
                       dv.apply_method, dv.combination_type
                FROM mp_used_discounts ud
                LEFT JOIN mp_discount_values dv ON ud.discount_values_id = dv.id
                LEFT JOIN mp_discount_types dt ON dv.type_id = dt.id
                WHERE ud.mediaplans_id IN @ids;
            ";

            // The result is keyed by media plan id, and plans with no discounts have no entry.
            var result = (await connection.QueryAsync<UsedDiscountDataModel>(
                    query,
                    new
                    {
                        ids = mp_ids
                    },
                    transaction))
                .Select(x => x.ToDto())
                .GroupBy(x => x.MediaplanId)
                .ToDictionary(
                    x => x.Key,
                    x => x.ToList());

            // The query has no ORDER BY, so the order of discounts within each plan's list is
            // whatever order the server returned the rows in.
            return result;
        }
    }
}
