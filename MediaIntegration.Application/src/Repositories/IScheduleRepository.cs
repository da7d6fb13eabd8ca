using MediaIntegration.Application.DtoModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Репозиторий сеток вещания
    /// </summary>
    public interface IScheduleRepository
    {
        /// <summary>
        /// Получение сетки вещания по идентификатору
        /// </summary>
        Task<ScheduleDto> GetScheduleAsync(int network_id, int schedule_id);

        /// <summary>
        /// Получение сеток вещания
        /// </summary>
        Task<IEnumerable<ScheduleDto>> GetSchedulesAsync(int network_id);
    }
}
