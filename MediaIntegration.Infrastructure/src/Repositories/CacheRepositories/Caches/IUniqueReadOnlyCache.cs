using System;
using System.Collections.Generic;
using CommonUtils.Models;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches
{
    /// <summary>
    ///     Единственное представление таблицы в памяти может меняться, но он всегда одно!
    /// </summary>
    public interface IUniqueReadOnlyCache<out TDtoModel> where TDtoModel : BaseTrackableDtoModel
    {
        /// <summary>
        /// Looks up a single row by its integer id.
        /// </summary>
        TDtoModel Get(int id);

        /// <summary>
        /// The filter runs as a delegate over the in-memory rows, not as a translated database
        /// query.
        /// </summary>
        IEnumerable<TDtoModel> Get(Func<TDtoModel, bool> filter);
    }
}
