using System;
using System.ComponentModel.DataAnnotations;
using MediaIntegration.Domain.ApiModels.Enums;
using Newtonsoft.Json;

namespace MediaIntegration.Domain.ApiModels
{
    /// <summary>
    /// Id and Name are the schedule's own; NetworkId links it to a network.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ScheduleInfo
    {
       /// <summary>
       /// Int default 0 is serialized if the field is never set.
       /// </summary>
       [JsonProperty(PropertyName = "id")]
       public int Id { get; set; }

       /// <summary>
       /// Идентификатор телеканала в Media1Network
       /// </summary>
       [JsonProperty(PropertyName = "networkId")]
       public int NetworkId { get; set; }

       /// <summary>
       /// Required is checked only by DataAnnotations validation.
       /// </summary>
       [JsonProperty(PropertyName = "name")]
       [Required]
       public string Name { get; set; }

       /// <summary>
       /// Единица измерения стоимости
       /// </summary>
       [JsonProperty(PropertyName = "costType")]
       public CostType CostType { get; set; }

       /// <summary>
       /// Ставка НДС (в процентах)
       /// </summary>
       [JsonProperty(PropertyName = "vatValue")]
       public float VatValue { get; set; }

       /// <summary>
       /// Дата-время последнего изменения расписания (null, если ни разу не было сформировано)
       /// </summary>
       [JsonProperty(PropertyName = "lastChanged")]
       public DateTime? LastChanged { get; set; }
    }
}
