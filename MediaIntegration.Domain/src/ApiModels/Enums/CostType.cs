/*
 * Says whether a cost includes VAT, and is written to JSON by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MediaIntegration.Domain.ApiModels.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CostType : int
    {
        WithoutVat = 0,
        WithVat
    }
}
