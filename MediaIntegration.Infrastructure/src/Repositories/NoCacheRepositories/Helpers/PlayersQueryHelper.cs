/*
 * Checks that player ids or player profile ids supplied for an API user all belong to that user.
 * Each public method removes duplicates from the input and loads every id the user owns in the
 * relevant table, optionally inside the caller's transaction. Any input id not among them causes a
 * PublicBusinessException that lists the missing ids; otherwise the deduplicated list is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using CommonUtils.Exceptions;
using Dapper;

namespace MediaIntegration.Infrastructure.Repositories.NoCacheRepositories.Helpers
{
    public static class PlayersQueryHelper
    {
        public static async Task<List<int>> GetValidPlayerIds(int api_client_id, List<int> player_ids, IDbConnection connection, IDbTransaction transaction = null)
        {
            // Removing duplicates first means the result has no repeats, so [5, 5, 7] comes back
            // as [5, 7] when both ids belong to the user. An empty input returns an empty list
            // without error.
            player_ids = player_ids.Distinct().ToList();
            var all_player_ids = await GetPlayerIds(api_client_id, connection, transaction);
            // An id that exists but belongs to another API user also lands here and is reported as
            // not found.
            var non_existent_ids = player_ids.Except(all_player_ids).ToList();

            // The ids are joined with " ," between them, so missing ids 3 and 9 show as '3 ,9'.
            if (non_existent_ids.Count > 0)
            {
                //нашли какие-то id, которые не существуют
                throw new PublicBusinessException("Players with ids='" + String.Join(" ,", non_existent_ids) + "' not found");
            }
            
            return player_ids;
        }
        
        public static async Task<List<int>> GetValidPlayerProfileIds(int api_client_id, List<int> profile_ids, IDbConnection connection, IDbTransaction transaction = null)
        {
            profile_ids = profile_ids.Distinct().ToList();
            var all_profile_ids = await GetPlayerProfileIds(api_client_id, connection, transaction);
            var non_existent_ids = profile_ids.Except(all_profile_ids).ToList();

            if (non_existent_ids.Count > 0)
            {
                //нашли какие-то id профилей, которые не существуют
                throw new PublicBusinessException("PlayerProfiles with ids='" + String.Join(" ,", non_existent_ids) + "' not found");
            }
            
            return profile_ids;
        }

        /// <summary>
        /// Returns every player id for this apiUserId. Passing the transaction lets the check see
        /// rows written earlier in that same transaction.
        /// </summary>
        private static async Task<List<int>> GetPlayerIds(int api_client_id, IDbConnection connection, IDbTransaction transaction = null)
        {
            return (await connection.QueryAsync<int>(@"
                SELECT id FROM dmdb_Players 
                WHERE apiUserId = @api_client_id; 
            ", new {api_client_id}, transaction)).AsList();
        }
        
        private static async Task<List<int>> GetPlayerProfileIds(int api_client_id, IDbConnection connection, IDbTransaction transaction = null)
        {
            return (await connection.QueryAsync<int>(@"
                SELECT id FROM dmdb_PlayerProfiles 
                WHERE apiUserId = @api_client_id; 
            ", new {api_client_id}, transaction)).AsList();
        }
    }
}
