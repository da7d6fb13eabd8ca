/*
 * Checks each listed component's highest recorded version in the components table against a
 * minimum. It throws a PublicBusinessException at the first component below its minimum.
 */
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using Dapper;
using MediaIntegration.Application.Configs;
using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Services
{
    public class DatabaseVersionChecker
    {
        private readonly ApiServiceConfig _config;

        public DatabaseVersionChecker(ApiServiceConfig config)
        {
            _config = config;
        }

        public async Task CheckOrThrowAsync()
        {
            // Dapper opens this closed connection for each query, and await using disposes it even
            // when the check throws.
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);

            (string, int)[] component_version_array =
                 {
                    ("MediaIntegrationApi", 80),
                    ("MediaPlannerComponent", 620),
                };

            foreach ((string name, int version) in component_version_array)
            {
                // ISNULL(MAX(veri), 0) turns a component with no rows into version 0, which then
                // fails the check (0 < 80) instead of returning a NULL that cannot map to int.
                int actual_version = await connection.QuerySingleAsync<int>(
                    $"SELECT ISNULL(MAX(veri), 0) FROM components WHERE name = @name",
                    new { name });

                if (actual_version < version)
                {
                    throw new PublicBusinessException($"Component '{name}' " +
                        $"version must be more or equal: {version}, " +
                        $"current version: {actual_version}.");
                }
            }
        }
    }
}
