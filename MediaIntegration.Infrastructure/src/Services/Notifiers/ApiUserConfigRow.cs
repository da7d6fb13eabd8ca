/*
 * Holds one API user configuration row together with the max stamp and row count of its schedules,
 * categories and play blocks. Its comparer treats two rows as equal only when every field matches,
 * so a change in any count or stamp shows up as a difference.
 */
using CommonUtils.Models;
using System.Collections.Generic;

namespace MediaIntegration.Infrastructure.Services.Notifiers
{
    public struct ApiUserConfigRow : IBaseModel
    {
        public static IEqualityComparer<ApiUserConfigRow> Comparer { get; } = new ApiUserConfigRowEqualityComparer();

        public int Id { get; set; }
        public string Config { get; set; }
        /// <summary>
        /// Although private, this stamp is still compared by the comparer and mixed into its hash.
        /// </summary>
        private ulong Stamp { get; set; }
        public ulong ApiUserSchedulesMaxStamp { get; set; }
        public int ApiUserSchedulesCount { get; set; } 
        public ulong ApiUserCategoriesMaxStamp { get; set; }
        public int ApiUserCategoriesCount { get; set; } 
        public ulong ApiUserPlayBlocksMaxStamp { get; set; }
        public int ApiUserPlayBlocksCount { get; set; }

        private sealed class ApiUserConfigRowEqualityComparer : IEqualityComparer<ApiUserConfigRow>
        {
            public bool Equals(ApiUserConfigRow x, ApiUserConfigRow y)
            {
                return x.Id == y.Id
                       && x.Config == y.Config
                       && x.Stamp == y.Stamp
                       && x.ApiUserSchedulesMaxStamp == y.ApiUserSchedulesMaxStamp
                       && x.ApiUserSchedulesCount == y.ApiUserSchedulesCount
                       && x.ApiUserCategoriesMaxStamp == y.ApiUserCategoriesMaxStamp
                       && x.ApiUserCategoriesCount == y.ApiUserCategoriesCount
                       && x.ApiUserPlayBlocksMaxStamp == y.ApiUserPlayBlocksMaxStamp
                       && x.ApiUserPlayBlocksCount == y.ApiUserPlayBlocksCount;
            }

            public int GetHashCode(ApiUserConfigRow obj)
            {
                // Config is left out of the hash, so rows that differ only in Config share a hash
                // but still compare unequal through Equals.
                return System.HashCode.Combine(obj.Id, obj.Stamp, obj.ApiUserSchedulesMaxStamp, obj.ApiUserSchedulesCount, obj.ApiUserCategoriesMaxStamp, obj.ApiUserCategoriesCount, obj.ApiUserPlayBlocksMaxStamp, obj.ApiUserPlayBlocksCount);
            }
        }
    }
}
