/*
 * Finds which networks the API users' schedules belong to. One query returns each schedule listed
 * in ApiUser_Schedules along with its network id. The rows are then folded into one NetworkInfo
 * per network, holding that network's schedule ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Dapper;

using Microsoft.Data.SqlClient;

namespace MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Helpers {
    public static class ApiUserDataProvider {
        private class ScheduleDataModel {
            public int id { get; set; }

            public int network_id { get; set; }
        }

        public class NetworkInfo {
            public int Id { get; set; }

            public List<int> ScheduleIds { get; set; }
        }

        public static async Task<List<NetworkInfo>> GetUsedNetworksAsync(SqlConnection connection) {
            string query = @"
                SELECT id, network_id
                FROM SCHEDULES as sch
                WHERE sch.id IN (SELECT DISTINCT scheduleId FROM ApiUser_Schedules)
            ";
            var used_schedules = await connection.QueryAsync<ScheduleDataModel>(query);
            var networks = new List<NetworkInfo>();

            foreach (var sch in used_schedules) {
                // Grouping searches the list built so far, one entry at a time, so networks keep
                // the order in which they first appear. For example, rows (1, 10), (2, 20), (3,
                // 10) as (id, network_id) give network 10 with [1, 3], then network 20 with [2].
                var existent_network = networks.FirstOrDefault(x => x.Id == sch.network_id);

                if (existent_network != null) {
                    existent_network.ScheduleIds.Add(sch.id);
                } else {
                    networks.Add(new NetworkInfo {
                        Id = sch.network_id,
                        ScheduleIds = new List<int> {sch.id}
                    });
                }
            }

            return networks;
        }
    }
}
