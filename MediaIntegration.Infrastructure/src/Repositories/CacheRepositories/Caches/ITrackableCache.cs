using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches
{
    /// <summary>
    ///     Общий интерфейс кеша таблиц в базе, для обновления кэша и проверки, что он был изменен
    /// </summary>
    public interface ITrackableCache
    {
        /// <summary>
        /// Also declared on IDbChecker, so a class implementing both provides one value for both.
        /// </summary>
        int UpdateIntervalMagnifier { get; }
        /// <summary>
        /// The transaction is optional, and callers that pass null run outside one.
        /// </summary>
        Task UpdateCacheAsync(SqlConnection connection, DbTransaction transaction = null);

        /// <summary>
        ///     Принудительное обновление кэша, (например при работе с базой из C# обходя кэш!)
        /// </summary>
        bool ForceUpdateCache { get; set; }

        /// <summary>
        /// Name of the cache, separate from any table name.
        /// </summary>
        string CacheName { get; }
    }
}
