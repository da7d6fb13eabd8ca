using System;
using System.Linq;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Application.DtoModels.ApiAdministration
{
    public static class ApiUserDtoConfigHelper
    {
        /// <summary>
        /// An empty configJson gives the defaults: no integration settings and no blocks.
        /// </summary>
        public static ApiUserConfig Deserialize(string config_json)
        {
            if (string.IsNullOrEmpty(config_json))
            {
                return new ApiUserConfig();
            }

            return JsonConvert.DeserializeObject<ApiUserConfig>(config_json) ?? new ApiUserConfig();
        }

        public static string Serialize(ApiUserConfig config)
        {
            return JsonConvert.SerializeObject(config);
        }

        /// <summary>
        /// The time range in which the user may change spots: from now, so hours already started
        /// stay as they are, to today plus DaysLimit, where the blocks the user can read end. A
        /// given start or end only narrows it. Spots are changed where start &lt;= time &lt; end.
        /// </summary>
        public static (DateTime, DateTime) GetSpotEditRange(ApiUserDto api_user, DateTime? start_time, DateTime? end_time = null)
        {
            var min_start_time = DateTime.Now;
            var max_end_time = DateTime.Today.AddDays(api_user.Config.ApiConfig.DaysLimit);

            var start = start_time.HasValue && start_time.Value > min_start_time ? start_time.Value : min_start_time;
            var end = end_time.HasValue && end_time.Value < max_end_time ? end_time.Value : max_end_time;

            return (start, end);
        }

        /// <summary>
        /// Whether the user may see and fill the block, by Config.AllowedBlocks: All, any block;
        /// AllMedia, blocks of a media type; OnlyLinked, blocks whose media type is that of one of
        /// the user's categories; OnlyExplicitly, the user's own play blocks; Blocked, none.
        /// </summary>
        public static bool IsAllowedBlock(ApiUserDto api_user, IPlayBlockInfo block)
        {
            var media_type = ToMediaType((BlockMediaType) block.Type);

            switch (api_user.Config.AllowedBlocks)
            {
                case AllowedBlocks.All:
                    return true;
                case AllowedBlocks.AllMedia:
                    return media_type != MediaType.Undefined;
                case AllowedBlocks.OnlyLinked:
                    return media_type != MediaType.Undefined &&
                           api_user.ApiUserToCategories.Any(x => x.Category?.Type == media_type);
                case AllowedBlocks.OnlyExplicitly:
                    return api_user.ApiUserPlayBlocks.Any(x => x.PlayBlockId == block.PlayBlockId);
                default:
                    return false;
            }
        }

        private static MediaType ToMediaType(BlockMediaType block_type)
        {
            switch (block_type)
            {
                case BlockMediaType.Commercials:
                    return MediaType.Commercials;
                case BlockMediaType.News:
                    return MediaType.News;
                case BlockMediaType.Program:
                    return MediaType.Program;
                case BlockMediaType.Music:
                    return MediaType.Music;
                default:
                    return MediaType.Undefined;
            }
        }
    }
}
