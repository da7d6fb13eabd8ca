/*
 * Ties a phonogram to a media plan under a plan number, which positions use to find it.
 */
using System;
using System.Text.Json.Serialization;
using CommonUtils.Models;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class MpPhonogramDto : BaseTrackableDtoModel
    {
        public int MediaPlanId { get; set; }
        public int? PhId { get; set; }
        public int? CovenanteeId { get; set; }
        public Int16 PlanNumber { get; set; }
        /// <summary>
        /// A null value is treated as false by the cost helper, which then prices by the
        /// phonogram's Runtime.
        /// </summary>
        public bool? UsePlannedDuration { get; set; }
        
        #region Navigation properties

        public virtual PhDto? Ph { get; set; }
        #endregion
    }
}
