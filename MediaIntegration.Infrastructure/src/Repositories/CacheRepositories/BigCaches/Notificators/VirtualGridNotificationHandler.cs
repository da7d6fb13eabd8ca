/*
 * Turns a virtual-grid update into one webhook event per API user. Each user with hooks and a
 * network gets that network's changed dates, free-time info from GetFreeTimeInfos and a
 * grid-changed event. The event is published through MediatR as a WebHookNotification, one user
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services.VirtualGrids;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;

using MediatR;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Notificators {
    public partial class VirtualGridNotificationHandler : IVirtualGridNotificationHandler {
        private readonly IApiUserRepository _apiUserRepository;
        private readonly IMediator _mediator;

        public VirtualGridNotificationHandler(IApiUserRepository api_user_repository, IMediator mediator) {
            _apiUserRepository = api_user_repository;
            _mediator = mediator;
        }

        public async Task HandleAsync(VirtualGridUpdatedNotification grid_notification) {
            var api_users = (await _apiUserRepository.ForceGetAllAsync())
                .Where(x => x.ApiUserHooks.Any());

            foreach (var api_user in api_users) {
                // Users without a network id are skipped here; the hook check only repeats the
                // filter above.
                if (api_user.NetworkId.HasValue == false || api_user.ApiUserHooks.Any() == false)
                    continue;

                // A user whose network has no entry in the notification still gets an event, built
                // with an empty date list.
                var changed_dates = grid_notification.ChangedNetworksWithChangedDates.TryGetValue(api_user.NetworkId.Value, out var value)
                    ? value
                    : new List<DateTime>();

                var free_time_infos = GetFreeTimeInfos(grid_notification, api_user);

                var notification = NotificationEventFactory.BuildGridChangedEvent(changed_dates, free_time_infos);

                // Each publish is awaited before the next user, so an exception here stops the
                // remaining users from being notified.
                await _mediator.Publish(new WebHookNotification(api_user.Id, notification));
            }
        }
    }
}
