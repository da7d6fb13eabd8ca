using System.Collections.Generic;
using System.Threading.Tasks;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;

namespace MediaIntegration.Application.Repositories
{
    /// <summary>
    /// Reads straight from storage without the cache.
    /// </summary>
    public interface IMediaItemNoCacheRepository
    {
        /// <summary>
        /// Расчет минимальной и максимальной скоринг цены для фонограмм
        /// чтобы использовать максимальное или минимальное значения
        /// нужно отфильтровать вернувшееся значение в логике приложения
        /// </summary>
        /// <param name="covenantee_id"></param>
        /// <param name="media_item_ids"></param>
        Task<IEnumerable<MediaItemMpStat>> GetMediaItemsMpStatAsync(int covenantee_id, IEnumerable<int> media_item_ids);
        /// <summary>
        /// Removes related spots from start_time onward. A null media_plan_ids list leaves the set
        /// of plans unrestricted.
        /// </summary>
        Task<GroupUpdateResult<int>> RemoveRelativeMediaItemSpotsAsync(int covenantee_id, int id, System.DateTime start_time, List<int> media_plan_ids = null);
    }
}
