using CommonUtils;
using MediaIntegration.Domain.ApiModels.WebHooks;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Services
{
    /// <summary>
    /// Интерфейс управления подписками на уведомления об изменениях
    /// </summary>
    public interface IWebHookApi
    {
        /// <summary>
        /// Подписаться на уведомления об изменениях
        /// </summary>
        Task<BusinessActionResult> SubscribeAsync(int api_client_id, WebHookSubscription subscription);

        /// <summary>
        /// Отписаться от уведомлений об изменениях
        /// </summary>
        Task<BusinessActionResult> UnsubscribeAsync(int api_client_id);
    }
}
