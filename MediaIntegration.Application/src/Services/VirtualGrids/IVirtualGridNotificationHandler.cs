using MediaIntegration.Application.UseCases.Notifications;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Services.VirtualGrids
{
    /// <summary>
    /// Интерфейс обработчика уведомлений об обновлении виртуальной сетки
    /// </summary>
    public interface IVirtualGridNotificationHandler
    {
        /// <summary>
        /// Обработать уведомление об обновлении виртуальной сетки
        /// </summary>
        Task HandleAsync(VirtualGridUpdatedNotification grid_notification);
    }
}
