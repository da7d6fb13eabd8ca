/*
 * Loads MpSettings, optionally through a SqlConnection and DbTransaction supplied by the caller,
 * both of which default to null.
 */
using MediaIntegration.Application.DtoModels.Mp;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Threading.Tasks;

namespace MediaIntegration.Application.Repositories
{
    public interface IMpSettingsRepository
    {
        Task<MpSettings> GetMpSettings(SqlConnection connection = null, DbTransaction transaction = null);
    }
}
