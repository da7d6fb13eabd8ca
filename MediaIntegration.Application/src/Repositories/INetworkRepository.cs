/*
 * Looks up a single network by its ID and returns it as a NetworkDto.
 */
using MediaIntegration.Application.DtoModels;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    public interface INetworkRepository
    {
        Task<NetworkDto> GetNetworkAsync(int network_id);
    }
}
