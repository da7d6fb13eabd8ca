/*
 * Reacts to service startup in two ordered steps: it awaits the database checker's initialization,
 * then loads all API users and publishes a WebHookNotification for each user that has at least one
 * hook. One service-restarted event is built once and shared by every notification. Publishes run
 * one after another, so an exception ends the loop and skips the remaining users.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Application.Services.Brains;
using MediaIntegration.Application.Repositories;

namespace MediaIntegration.Application.UseCases.Notifications
{
    public class ServiceStartupNotificationHandler : INotificationHandler<ServiceStartupNotification>
    {
        private readonly IMediator _mediator;
        private readonly IApiUserRepository _apiUserRepository;
        private readonly IDbCheckerBrain _dbCheckerBrain;

        public ServiceStartupNotificationHandler(
            IMediator mediator,
            IApiUserRepository api_user_repository,
            IDbCheckerBrain db_checker_brain)
        {
            _mediator = mediator;
            _apiUserRepository = api_user_repository;
            _dbCheckerBrain = db_checker_brain;
        }

        public async Task Handle(ServiceStartupNotification notification, CancellationToken cancellationToken)
        {
            // Awaited first, so no restart web hook goes out until initialization has finished or
            // if it throws.
            await _dbCheckerBrain.InitAsync();
            await SendRestartNotifications(cancellationToken);
        }

        private async Task SendRestartNotifications(CancellationToken cancellationToken)
        {
            var api_users = await _apiUserRepository.ForceGetAllAsync();

            var notification_event = NotificationEventFactory.BuildServiceRestartedEvent();

            foreach (var api_user in api_users.Where(x => x.ApiUserHooks.Any()))
            {
                // The user's Id becomes the notification's ApiClientId.
                await _mediator.Publish(new WebHookNotification(api_user.Id, notification_event), cancellationToken);
            }
        }
    }
}
