/*
 * Data-free MediatR notification that signals the service has started.
 */
using MediatR;

namespace MediaIntegration.Application.UseCases.Notifications
{
    public class ServiceStartupNotification : INotification
    {
        public ServiceStartupNotification()
        {
        }
    }
}
