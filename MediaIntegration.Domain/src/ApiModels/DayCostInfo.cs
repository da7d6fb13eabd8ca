using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Hourly costs of one schedule for one day; HourCosts must be present but may be empty.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class DayCostInfo
    {
        /// <summary>
        /// Идентификатор расписания
        /// </summary>
        [JsonProperty(PropertyName = "scheduleId")]

        public int ScheduleId { get; set; }
        
        /// <summary>
        /// Дата
        /// </summary>
        [JsonProperty(PropertyName = "date")]
        public DateTime Date { get; set; }

        /// <summary>
        /// Коллекция часов и стоимости часов
        /// </summary>       
        [JsonProperty(PropertyName = "hourCosts")]
        [Required]
        public List<HourCostInfo> HourCosts { get; set; }

        /// <summary>
        /// Коэффициенты ступенчатой тарификации по длительности спота
        /// </summary>
        [JsonProperty(PropertyName = "stepTariffications")]
        public List<StepTariffication> StepTariffications { get; set; }
    }
}
