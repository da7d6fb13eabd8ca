/*
 * Forwards each VirtualGridUpdatedNotification published through MediatR to the injected grid
 * notification handler, which does the actual work.
 */
using System.Threading;
using System.Threading.Tasks;
using MediaIntegration.Application.Services.VirtualGrids;
using MediatR;

namespace MediaIntegration.Application.UseCases.Notifications
{
    public class VirtualGridUpdatedCommandHandler : INotificationHandler<VirtualGridUpdatedNotification>
    {
        private readonly IVirtualGridNotificationHandler _notificator;

        public VirtualGridUpdatedCommandHandler(IVirtualGridNotificationHandler notificator)
        {
            _notificator = notificator;
        }

        public async Task Handle(VirtualGridUpdatedNotification request, CancellationToken cancellationToken)
        {
            // The whole notification is passed on, and this handler's task completes only after
            // that call's task does.
            await _notificator.HandleAsync(request);
        }
    }
}
