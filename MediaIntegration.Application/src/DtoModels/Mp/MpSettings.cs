/*
 * Typed settings used in pricing, together with VAT and a plan-name uniqueness flag.
 */
using MediaIntegration.Application.Repositories;

namespace MediaIntegration.Application.DtoModels.Mp
{
    public class MpSettings
    {
        /// <summary>
        /// Used in milliseconds: GetDuration returns its value directly when a spot's duration is
        /// zero.
        /// </summary>
        public Setting<int> DefaultSpotDuration { get; set; }
        
        public Setting<float> VatValue { get; set; }
        
        public Setting<int> RoundPrecision { get; set; }
        
        /// <summary>
        /// Together with RoundPrecision, controls how per-second prices are rounded.
        /// </summary>
        public Setting<MediaPlanner.PrecissionType> PrecisionType { get; set; }
        
        public Setting<bool> CheckUniqueMediaPlanName { get; set; }
    }
}
