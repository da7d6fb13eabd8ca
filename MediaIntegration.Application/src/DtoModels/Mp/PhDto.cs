/*
 * A phonogram with sample-level timing fields, a Cmd2 flag word, and links to categories and
 * plans. Runtime gives whole seconds from the sample counts when both Freq and SmplSize are
 * nonzero, otherwise from Duration in milliseconds. The cost helper uses either Duration or
 * Runtime as the spot's length.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommonUtils.Models;
using MediaIntegration.Domain.D2Models.Enums;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class PhDto : BaseTrackableDtoModel
    {
        public int Deleted { get; set; }
        
        public int Archive { get; set; }
        
        public int StartNext { get; set; }
        
        public int PhStart { get; set; }
        
        public int PhStop { get; set; }
        
        public int Freq { get; set; }
        
        public int SmplSize { get; set; }
        
        public int StartThis { get; set; }
        
        /// <summary>
        /// In milliseconds; the cost helper takes it as the planned duration.
        /// </summary>
        public int Duration { get; set; }
        
        /// <summary>
        /// Decoded into a status by PhDtoExtensions.Cmd2ToStatus.
        /// </summary>
        public int? Cmd2 { get; set; }
        
        public string Name { get; set; }
        
        public string FileName { get; set; }
        
        public MediaType Type { get; set; }
        
        public DateTime AddDate { get; set; }
        
        public DateTime ModifyDate { get; set; }

        /// <summary>
        /// Trimmed sample counts are subtracted from the size and the rest is divided by the rate.
        /// For example, SmplSize 1323000 with all trims 0 and Freq 44100 gives 30; Freq 0 with
        /// Duration 29600 gives 30.
        /// </summary>
        public int Runtime => Freq != 0 && SmplSize != 0 ? 
                    (int)Math.Round((SmplSize - PhStart - PhStop - StartThis - StartNext) / (double)Freq) : 
                    (int)Math.Round(Duration / 1000d);

        /// <summary>
        /// Whole seconds times 1000, so the part below one second is lost.
        /// </summary>
        public int RuntimeMs => Runtime * 1000;
        
        #region Navigation properties

        public virtual ICollection<PhToCategoryDto> PhToCategories { get; set; }
        public virtual ICollection<MpPhonogramDto> MpPhonograms { get; set; }
        #endregion

        public PhDto()
        {
            PhToCategories = new HashSet<PhToCategoryDto>();
            MpPhonograms = new HashSet<MpPhonogramDto>();
        }
    }
}
