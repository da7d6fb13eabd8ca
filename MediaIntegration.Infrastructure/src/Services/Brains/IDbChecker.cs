using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Services.Brains
{
    /// <summary>
    ///     Интерфейс для механизмов оповещения об обновлениях, требующих обновить систему на устройстве с Pelrodex
    /// </summary>
    public interface IDbChecker
    {
        /// <summary>
        /// Name that identifies this checker.
        /// </summary>
        string DbCheckerName { get; }

        /// <summary>
        /// Gets the checker ready on the given connection.
        /// </summary>
        Task InitAsync(SqlConnection connection);

        /// <summary>
        /// Refreshes the checker's state on the given connection.
        /// </summary>
        Task UpdateAsync(SqlConnection connection);

        int UpdateIntervalMagnifier { get; }
    }
}
