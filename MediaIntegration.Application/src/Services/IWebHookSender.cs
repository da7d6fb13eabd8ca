using MediaIntegration.Application.UseCases.Notifications;

namespace MediaIntegration.Application.Services
{
    /// <summary>
    /// Провайдер WebHook-сообщений
    /// </summary>
    public interface IWebHookSender
    {
        /// <summary>
        /// Послать запрос
        /// </summary>
        void Post(WebHookNotification notification);
    }
}
