/*
 * Serves network lookups by id from the network cache without taking a connection or transaction
 * from the caller.
 */
using System.Data.Common;
using System.Threading.Tasks;
using MediaIntegration.Application.DtoModels;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Pure;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories
{
    public class NetworkCacheRepository : INetworkRepository
    {
        private readonly NetworkCache _networkCache;

        public NetworkCacheRepository(NetworkCache networkCache)
        {
            _networkCache = networkCache;
        }

        public async Task<NetworkDto> GetNetworkAsync(int network_id)
        {
            // Connection and transaction are both passed as null, so this lookup never joins a
            // caller's open transaction.
            var network = await _networkCache.GetAsync(network_id, null, null);
            return network;
        }
    }
}
