/*
 * Passes each published WebHookNotification to the injected web hook sender.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using MediaIntegration.Application.Services;

namespace MediaIntegration.Application.UseCases.Notifications
{
    public class WebHookNotificationHandler : INotificationHandler<WebHookNotification>
    {
        private readonly IWebHookSender _sender;

        public WebHookNotificationHandler(IWebHookSender sender)
        {
            _sender = sender;
        }

        public Task Handle(WebHookNotification notification, CancellationToken token)
        {
            // Post is called synchronously and an already completed task is returned, so
            // publishing waits only for Post itself to return.
            _sender.Post(notification);
            return Task.CompletedTask;
        }
    }
}
