using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Domain.ApiModels;
using System;
using System.Collections.Generic;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Репозиторий блоков виртуальной сетки
    /// </summary>
    public interface IVirtualGridRepository
    {
        /// <summary>
        /// Получить информацию о доступных блоках
        /// </summary>
        IEnumerable<BlockInfo> GetBlocks(ApiUserDto user, int schedule_id, DateTime start_date, DateTime end_date);

        /// <summary>
        /// Получить информацию о доступных блоках с информацией об используемом времени
        /// </summary>
        IEnumerable<BlockInfo> GetBlocksWithUsedTime(ApiUserDto user, int schedule_id, DateTime start_date, DateTime end_date);
    }
}
