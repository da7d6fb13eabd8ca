using System.Threading.Tasks;

namespace MediaIntegration.Application.Services.Brains
{
    /// <summary>
    /// Мозг проверки доступности базы данных и таблиц
    /// </summary>
    public interface IDbCheckerBrain
    {
        /// <summary>
        /// Инициализировать мозг
        /// </summary>
        Task InitAsync();
    }
}
