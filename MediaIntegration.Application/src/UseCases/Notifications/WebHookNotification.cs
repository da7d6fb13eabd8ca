/*
 * Pairs an API client id with a NotificationEvent; MediatR routes it to
 * WebHookNotificationHandler, which gives it to the web hook sender.
 */
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediatR;

namespace MediaIntegration.Application.UseCases.Notifications
{
    public class WebHookNotification : INotification
    {
        public int ApiClientId { get; }
        public NotificationEvent Event { get; }

        public WebHookNotification(int api_client_id, NotificationEvent notification_event)
        {
            ApiClientId = api_client_id;
            Event = notification_event;
        }
    }
}
