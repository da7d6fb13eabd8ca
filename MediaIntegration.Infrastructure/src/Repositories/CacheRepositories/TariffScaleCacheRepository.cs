/*
 * Exposes tariff scales through the tariff-scale cache that includes base costs. Both lookups pass
 * the caller's SQL connection and transaction to the cache unchanged, and the repository keeps no
 * state of its own besides that cache.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class TariffScaleCacheRepository : ITariffScaleRepository
    {
        private readonly TariffScaleIncludeBaseCostCache _tariffScaleCache;

        public TariffScaleCacheRepository(TariffScaleIncludeBaseCostCache tariff_scale_cache)
        {
            _tariffScaleCache = tariff_scale_cache;
        }

        /// <summary>
        /// Single-id lookup, delegated to the cache's GetAsync.
        /// </summary>
        public async Task<TariffScaleDto> GetAsync(int tariff_scale_id, SqlConnection connection, DbTransaction transaction)
        {
            return await _tariffScaleCache.GetAsync(tariff_scale_id, connection, transaction);
        }

        /// <summary>
        /// Batch lookup goes through ReadByIds in a single call instead of repeating the single-id
        /// GetAsync.
        /// </summary>
        public async Task<IEnumerable<TariffScaleDto>> GetAsync(IEnumerable<int> tariff_scale_ids, SqlConnection connection, DbTransaction transaction)
        {
            return await _tariffScaleCache.ReadByIds(tariff_scale_ids, connection, transaction);
        }
    }
}
