/*
 * Implements both change-checker interfaces without any database access; a single counter supplies
 * the change values.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaIntegration.Infrastructure.DataModels.DbTables;
using MediaIntegration.Infrastructure.Services.Brains;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.DbHelpers
{
    // fake test class
    public class FakeDbTableRowChangeChecker : IDbTableRowChangeChecker, IDbChecker
    {
        private uint _value = 0;
        /// <summary>
        /// Each call raises the counter and returns it, so successive calls give 1, 2, 3 and so on.
        /// </summary>
        public uint GetTableLastChangedValue(PelrodexTable table) => ++_value;
        public string DbCheckerName { get; }
        
        public int UpdateIntervalMagnifier { get; set; }

        public Task InitAsync(SqlConnection connection)
        {
            throw new System.NotImplementedException();
        }

        public Task UpdateAsync(SqlConnection connection)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns the current counter whatever tables are passed, so the value moves only when
        /// GetTableLastChangedValue is called.
        /// </summary>
        public uint GetDependentTablesMaxChanged(IEnumerable<PelrodexTable> tables)
        {
            return _value;
        }
        
        public void RegisterDependentTables(IEnumerable<PelrodexTable> tables)
        {
            
        }
    }
}
