/*
 * Registers a separately named variant of the covenantee media-plan cache whose only difference is
 * supplying IgnoreByMediaPlanner as its ignore type; how that type is applied is up to the base
 * class, which receives every constructor dependency unchanged.
 */
using AutoMapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.RPs
{
    public sealed class CovenanteeIncludePlayerMpCache : CovenanteeIncludeMpCache
    {
        /// <summary>
        /// This name keeps the variant apart from other caches built on the same base.
        /// </summary>
        public override string CacheName { get; } = "CovenanteeIncludePlayerMpCache";
        
        protected override MediaPlanIgnoreType MediaPlanIgnoreType { get; } = 
            MediaPlanIgnoreType.IgnoreByMediaPlanner;

        public CovenanteeIncludePlayerMpCache(ApiServiceConfig config, IMapper mapper, IDbTableRowChangeChecker table_change_checker) : base(config, mapper, table_change_checker)
        {
        }
    }
}
