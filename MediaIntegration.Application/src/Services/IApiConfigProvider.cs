using CommonUtils;
using MediaIntegration.Domain.ApiModels.Configs;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Services
{
    /// <summary>
    /// Провайдер адресов серверов бэкенда доступа к данным
    /// </summary>
    public interface IApiConfigProvider
    {
        /// <summary>
        /// Получить конфигурацию сервера бэкенда
        /// </summary>
        Task<BusinessActionResult<IntegrationApiConfig>> GetConfigAsync(int api_client_id);
    }
}
