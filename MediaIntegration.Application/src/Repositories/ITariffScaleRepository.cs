using MediaIntegration.Application.DtoModels.Mp;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Репозиторий тарифных сеток
    /// </summary>
    public interface ITariffScaleRepository
    {
        /// <summary>
        /// Получение тарифной сетки по идентификатору
        /// </summary>
        Task<TariffScaleDto> GetAsync(int tariff_scale_id, SqlConnection connection = null, DbTransaction transaction = null);

        /// <summary>
        /// Получение тарифных сеток по идентификаторам
        /// </summary>
        Task<IEnumerable<TariffScaleDto>> GetAsync(
            IEnumerable<int> tariff_scale_ids,
            SqlConnection connection = null,
            DbTransaction transaction = null);
    }
}
