using System.Collections.Generic;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Services.Brains;

namespace MediaIntegration.Infrastructure.Repositories.DbHelpers
{
    /// <summary>
    ///     Механизм отслеживания изменений в таблицах
    /// </summary>
    /// <remarks>
    ///     Каждая таблица, может быть отслежена на наличие изменений
    ///     Отслеживаемые таблицы нужно зарегистрировать с <see cref="RegisterDependentTables"/>
    /// </remarks>
    public interface IDbTableRowChangeChecker : IDbChecker
    {
        /// <summary>
        ///     Зарегистрировать зависимости
        /// </summary>
        /// <param name="tables">Список таблиц</param>
        void RegisterDependentTables(IEnumerable<PelrodexTable> tables);

        /// <summary>
        ///     Получить максимальное число изменений
        /// </summary>
        /// <param name="tables">Список таблиц</param>
        /// <remarks>
        ///     Выбор таблиц подчиняется правилу выполнения "ИЛИ", выбираем самое большое число изменений
        /// </remarks>
        uint GetDependentTablesMaxChanged(IEnumerable<PelrodexTable> tables);
    }
}
