/*
 * A play block with begin time, duration, type, name and raw BlkData text, plus a FixedStartTime
 * flag derived from that text on first read.
 */
using CommonUtils.Models;
using MediaIntegration.Domain.ApiModels;
using System;
using System.Collections.Generic;

namespace MediaIntegration.Application.DtoModels.Grids
{
    public class PlayBlockDto : BaseTrackableDtoModel
    {
        /// <summary>
        /// Null until FixedStartTime is first read; afterwards holds the cached result.
        /// </summary>
        private Lazy<bool> _fixedStartTime;

        public bool FixedStartTime
        {
            get
            {
                if (_fixedStartTime == null)
                {
                    _fixedStartTime = new Lazy<bool>(() =>
                    {
                        // Computed once from BlkData as it stands at the first read; setting
                        // BlkData later does not change the returned flag.
                        return BlockInfoHelper.FixedStartTime(BlkData);
                    });
                }
                return _fixedStartTime.Value;
            }
        }

        public int BeginTime { get; set; }
        public int Duration { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string BlkData { get; set; }
        public int? RuntimeMs { get; set; }
        public int? BroadcastId { get; set; }

        public virtual IList<GridBlockDto> GridBlocks { get; set; }
    }
}
