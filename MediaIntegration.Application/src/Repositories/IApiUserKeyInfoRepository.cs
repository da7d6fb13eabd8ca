using MediaIntegration.Application.DtoModels.ApiAdministration;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Resolves the caller from the integration key it presents.
    /// </summary>
    public interface IApiUserKeyInfoRepository
    {
        // По сгенерированной интеграционному клиенту ключу получить ID и прочие данные интеграционного клиента
        Task<ApiUserKeyInfoDto> GetAsync(string integration_api_key);
    }
}
