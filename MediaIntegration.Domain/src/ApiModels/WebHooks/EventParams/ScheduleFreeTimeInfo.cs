/*
 * Groups the free-time changes of blocks under the schedule they belong to, as one entry of the
 * grid-changed notification.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels.WebHooks.EventParams
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ScheduleFreeTimeInfo
    {
        /// <summary>
        /// Идентификатор расписания
        /// </summary>
        [JsonProperty(PropertyName = "scheduleId")]
        public int ScheduleId { get; set; }

        /// <summary>
        /// Информация по блокам с изменённым свободным временем
        /// </summary>
        [JsonProperty(PropertyName = "blockInfos")]
        public List<BlockFreeTimeInfo> BlockInfos { get; set; } = new List<BlockFreeTimeInfo>();

        public ScheduleFreeTimeInfo()
        {
            
        }

        /// <summary>
        /// Keeps a reference to the given list rather than a copy, so later edits to block_infos
        /// show here; passing null replaces the empty default with null.
        /// </summary>
        public ScheduleFreeTimeInfo(int schedule_id, List<BlockFreeTimeInfo> block_infos)
        {
            ScheduleId = schedule_id;
            BlockInfos = block_infos;
        }
    }
}
