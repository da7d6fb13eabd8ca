/*
 * Holds the day offsets for a virtual grid window and for a used-time calculation, and hands out
 * one shared instance of them.
 */
using Microsoft.Extensions.DependencyInjection;
using MediaIntegration.Application.Configs;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches
{
    public class VirtualGridConfig
    {
        /// <summary>
        /// Has no initializer, so it starts at 0, while the other offsets default to 180 and 365
        /// days.
        /// </summary>
        public int UsedTimeCalcStartDayShift { get; set; }
        /// <summary>
        /// From 0 day, his shift is negative
        /// </summary>
        public int VirtualGridStartDayNegShift { get; set; } = 180;
        /// <summary>
        /// From 0 day
        /// </summary>
        public int VirtualGridEndDayShift { get; set; } = 365;
        /// <summary>
        /// From 0 day
        /// </summary>
        public int UsedTimeCalcEndDayShift { get; set; } = 365;
    }


    public class VirtualGridConfigProvider
    {
        /// <summary>
        /// Built once per provider, and GetConfig returns this same object on each call, so a
        /// change made through one caller is seen by every other.
        /// </summary>
        private readonly VirtualGridConfig _config = new VirtualGridConfig();

        public VirtualGridConfig GetConfig()
        {
            return _config;
        }
    }
}
