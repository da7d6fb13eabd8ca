/*
 * A tariff scale with base costs and step tariffications. The cost helper finds a base cost for
 * the position's date in MpBaseCosts and caps volume discounts with MaxPercent.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CommonUtils.Models;
using MediaIntegration.Application.DtoModels.Mp;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class TariffScaleDto : BaseTrackableDtoModel
    {
        public int ID { get; set; }

        public int SchedulesID { get; set; }

        public System.DateTime BeginDate { get; set; }

        public System.Int16 Type { get; set; }
        
        /// <summary>
        /// An upper bound in percent on the volume discount; a 12% discount with MaxPercent 10
        /// gives factor 0.9.
        /// </summary>
        public System.Int16 MaxPercent { get; set; }
        
        public int Exchange { get; set; }
        
        public int? NetworkID { get; set; }
        
        public string Name { get; set; }
        
        public System.DateTime? EndDate { get; set; }
        
        public bool DefaultScale { get; set; }
        
        public string MaxBonusSpots { get; set; }
        
        public int? DefaultPaymentTypeID { get; set; }
        
        public bool? Hide { get; set; }
        
        #region Navigation properties

        public virtual NetworkDto Network { get; set; }
        /// <summary>
        /// When no entry matches a position's date, that position costs zero.
        /// </summary>
        public virtual System.Collections.Generic.IList<BaseCostDto> MpBaseCosts { get; set; }
        public virtual System.Collections.Generic.IList<StepTarifficationDto> StepTariffications { get; set; }
        #endregion
    }
}
