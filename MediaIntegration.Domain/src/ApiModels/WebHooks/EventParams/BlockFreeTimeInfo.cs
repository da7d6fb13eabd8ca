/*
 * Reports how much time is left in one block, keyed by its block id string, inside the
 * per-schedule lists of the grid-changed notification.
 */
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BlockFreeTimeInfo : IPlayBlockInfo
    {
        /// <summary>
        /// Filled by the constructor but lacking a JsonProperty, so with opt-in serialization it is
        /// never written or read; Type below behaves the same.
        /// </summary>
        public int PlayBlockId { get; set; } //Deprecated
        public int Type { get; set; } //Deprecated
        /// <summary>
        /// id блока
        /// </summary>
        [JsonProperty(PropertyName = "blockId")]
        public string BlockId { get; set; }
        /// <summary>
        /// Время, оставшееся в блоке после размещения в нем роликов (мсек)
        /// </summary>
        [JsonProperty(PropertyName = "freeTimeMs")]
        public int FreeTimeMs { get; set; }

        public BlockFreeTimeInfo()
        {
            
        }

        public BlockFreeTimeInfo(string block_id, int play_block_id, int play_block_type, int free_time_ms)
        {
            BlockId = block_id;
            PlayBlockId = play_block_id;
            Type = play_block_type;
            FreeTimeMs = free_time_ms;
        }
    }
}
