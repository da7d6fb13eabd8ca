/*
 * Stores and reads one API client's player profiles in SQL Server through Dapper, with no caching,
 * and converts between rows and DTOs with AutoMapper. Profiles form a tree: pathToRootId holds the
 * '/'-separated ids of a profile's ancestors, from the root down to its direct parent, and is
 * empty for a root. Each public method opens its own connection. Create and update check the
 * requested parent path and the name, write the row and sync player links in one transaction;
 * update and delete also rewrite or remove descendant paths, and any failure rolls back and
 * rethrows. Results are re-read through the joined query in ReadProfilesAsync.
 */
using AutoMapper;
using CommonUtils.Exceptions;
using CommonUtils.Helpers.Collections;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Infrastructure.DataModels;
using MediaIntegration.Infrastructure.Repositories.NoCacheRepositories.Helpers;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Repositories.NoCacheRepositories
{
    /// <summary>
    /// Each query against dmdb_PlayerProfiles filters on, or sets, apiUserId, so one client's calls
    /// only reach that client's rows.
    /// </summary>
    public class PlayerProfileNoCacheRepository : IPlayerProfileRepository
    {
        /// <summary>
        /// Separator of ids inside pathToRootId; the SQL LIKE patterns below write the same '/'
        /// literally, so both must change together.
        /// </summary>
        private const char DELIMITER = '/';

        /// <summary>
        /// Supplies the connection string used to open a new connection per public call.
        /// </summary>
        private readonly ApiServiceConfig _config;
        private readonly IMapper _mapper;

        public PlayerProfileNoCacheRepository(ApiServiceConfig config, IMapper mapper)
        {
            _config = config;
            _mapper = mapper;
        }

        /// <summary>
        /// Returns every profile of the client with its player links and media plan links; a client
        /// with no profiles gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<PlayerProfileDto>> GetPlayerProfilesAsync(int api_client_id)
        {
            // Dapper opens a closed connection for the query and closes it afterwards, so no
            // explicit OpenAsync is needed here.
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);

            var data = await ReadProfilesAsync(connection, @"
                SELECT * FROM dmdb_PlayerProfiles as pr
                    LEFT JOIN dmdb_Player_PlayerProfile p_pr ON pr.id = p_pr.playerProfileId
                    LEFT JOIN dmdb_PlayerProfile_MediaPlan pr_mp ON pr.id = pr_mp.playerProfileId
                WHERE pr.apiUserId = @api_client_id;
            ", new { api_client_id });

            return _mapper.Map<IEnumerable<PlayerProfileDto>>(data);
        }

        public async Task<PlayerProfileDto> GetPlayerProfileAsync(int api_client_id, int id)
        {
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);
            // Reuses the private overload without a transaction.
            return await GetPlayerProfileAsync(api_client_id, id, connection);
        }

        /// <summary>
        /// Creates a profile under the parent given by PathToRootId, links the requested players,
        /// and returns the profile as re-read after commit.
        /// </summary>
        public async Task<PlayerProfileDto> CreatePlayerProfileAsync(int api_client_id, PlayerProfileDto profile_dto, bool check_unique_name)
        {
            int profile_id;
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // Passes 0 as the profile id because the new row has no id yet, so the cycle check
                // can only fail on a real id.
                await ValidatePathToRootByParent(api_client_id, 0, profile_dto.PathToRootId, connection, transaction);

                // CheckUniqueName returns true when a clash exists, so true here means the name is
                // taken.
                if (check_unique_name && await CheckUniqueName(api_client_id, profile_dto, connection, transaction))
                {
                    throw new PublicBusinessException(HttpStatusCode.Conflict, $"PlayerProfile with Name='{profile_dto.Name}' already exists");
                }

                var create_profile_dm = _mapper.Map<dmdb_PlayerProfiles>(profile_dto);
                // Owner is set from the argument rather than trusted from the DTO.
                create_profile_dm.apiUserId = api_client_id;

                // OUTPUT INSERTED.id returns the identity of the new row in the same statement,
                // which the relation rows below need.
                profile_id = await connection.QuerySingleAsync<int>(@"
                    INSERT INTO dmdb_PlayerProfiles (apiUserId, name, address, pathToRootId) 
                    OUTPUT INSERTED.id 
                    VALUES (@apiUserId, @name, @address, @pathToRootId);
                ", create_profile_dm, transaction);

                // Only ids returned by GetValidPlayerIds are linked; the link rows point at the id
                // just inserted.
                var create_relation = (await PlayersQueryHelper.GetValidPlayerIds(api_client_id, profile_dto.PlayerIds, connection, transaction))
                    .Select(id => new dmdb_Player_PlayerProfile
                    {
                        playerId = id,
                        playerProfileId = profile_id
                    }).ToList();

                // Given a list, Dapper runs the insert once per element; an empty list runs
                // nothing.
                await connection.ExecuteAsync(@"
                    INSERT INTO dmdb_Player_PlayerProfile (playerId, playerProfileId) 
                    OUTPUT INSERTED.id 
                    VALUES (@playerId, @playerProfileId);
                ", create_relation, transaction);

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }

            // Reads after commit, outside the finished transaction, so the result reflects the
            // stored state.
            return await GetPlayerProfileAsync(api_client_id, profile_id, connection, null);
        }

        /// <summary>
        /// Updates name, address and parent path, syncs player links, then moves every descendant
        /// to the new path; all steps share one transaction.
        /// </summary>
        public async Task<PlayerProfileDto> UpdatePlayerProfileAsync(int api_client_id, PlayerProfileDto profile_dto, bool check_unique_name)
        {
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                // The old row is read before the update because its pathToRootId is what
                // UpdateChildrenPaths must find and replace in descendants.
                var old_profile = await ReadPlayerProfile(api_client_id, profile_dto.Id, connection, transaction);
                if (old_profile == null)
                {
                    throw new PublicBusinessException($"PlayerProfile with id={profile_dto.Id} not found");
                }

                if (check_unique_name && await CheckUniqueName(api_client_id, profile_dto, connection, transaction))
                {
                    throw new PublicBusinessException(HttpStatusCode.Conflict, $"PlayerProfile with Name='{profile_dto.Name}' already exists");
                }

                // Passing the real id lets the check reject a parent that is this profile or one
                // of its descendants.
                await ValidatePathToRootByParent(api_client_id, profile_dto.Id, profile_dto.PathToRootId, connection, transaction);

                var update_profile_dm = _mapper.Map<dmdb_PlayerProfiles>(profile_dto);
                // The WHERE on apiUserId keeps a DTO carrying another client's id from touching
                // that row.
                await connection.ExecuteAsync(@"
                    UPDATE dmdb_PlayerProfiles 
                    SET name = @name, address = @address, pathToRootId = @pathToRootId 
                    WHERE id = @id AND apiUserId = @apiUserId;
                ", new
                {
                    update_profile_dm.name,
                    update_profile_dm.address,
                    update_profile_dm.pathToRootId,
                    update_profile_dm.id,
                    apiUserId = api_client_id
                }, transaction);

                await UpdateRelation(api_client_id, profile_dto, connection, transaction);
                // Must run after the old path was captured and in the same transaction, so
                // descendants never point at a path that is not stored.
                await UpdateChildrenPaths(api_client_id, profile_dto.Id, old_profile.pathToRootId, profile_dto.PathToRootId, connection, transaction);

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }

            return await GetPlayerProfileAsync(api_client_id, profile_dto.Id, connection);
        }

        /// <summary>
        /// Rewrites the path prefix of all descendants of profile id when its own path changes from
        /// old_path to new_path.
        /// </summary>
        private async Task UpdateChildrenPaths(int api_client_id, int id, string old_path, string new_path, IDbConnection connection, IDbTransaction transaction = null)
        {
            // Equal paths, including both null, mean the subtree did not move.
            if (object.Equals(new_path, old_path)) return;

            // Descendant paths start with old_path/id, or just id when the profile was a root.
            // Example: id 5 moving from "1/2" to "7" gives pattern "1/2/5" and replacement "7/5";
            // moving from root gives "5" to "7/5"; becoming a root gives "1/2/5" to "5".
            var (pattern, replacement) =
                string.IsNullOrEmpty(old_path) && string.IsNullOrEmpty(new_path)   ? (null, null) :
                string.IsNullOrEmpty(old_path) ? (id.ToString(), $"{new_path}{DELIMITER}{id}") :
                string.IsNullOrEmpty(new_path) ? ($"{old_path}{DELIMITER}{id}", id.ToString()) :
                ($"{old_path}{DELIMITER}{id}", $"{new_path}{DELIMITER}{id}");

            // Covers null versus empty, which pass the equality check above but mean the same root
            // position.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(replacement)) return;

            // Keeps the tail after the prefix: with pattern "1/2/5" and replacement "7/5", a
            // grandchild path "1/2/5/9" becomes "7/5" + "/9". The '/%' suffix stops pattern "5"
            // from matching paths such as "51".
            await connection.ExecuteAsync(@"                 
                UPDATE dmdb_PlayerProfiles
                SET pathToRootId = @replacement + SUBSTRING(pathToRootId, LEN(@pattern) + 1, LEN(pathToRootId))
                WHERE apiUserId = @api_client_id AND (pathToRootId = @pattern OR pathToRootId LIKE @pattern + '/%'); 
            ", new { api_client_id, pattern, replacement }, transaction);
        }

        /// <summary>
        /// Makes the stored links of a profile equal the valid ids of the DTO by deleting links not
        /// in that set and inserting missing ones; links already present are kept.
        /// </summary>
        private static async Task UpdateRelation(int api_client_id, PlayerProfileDto profile_dto, IDbConnection connection, IDbTransaction transaction = null)
        {
            // Reads all links of the profile; this query filters only by profile id, relying on
            // the caller having confirmed ownership.
            var curr_p_pr_list = (await connection.QueryAsync<dmdb_Player_PlayerProfile>(@"
                SELECT * FROM dmdb_Player_PlayerProfile 
                WHERE playerProfileId = @id;
            ", new { profile_dto.Id }, transaction)).AsList();

            var valid_player_ids = await PlayersQueryHelper.GetValidPlayerIds(api_client_id, profile_dto.PlayerIds, connection, transaction);

            var rel_ids_to_del = curr_p_pr_list.Where(x => !valid_player_ids.Contains(x.playerId)).Select(x => x.id).ToList();
            // Dapper expands IN @ids into one parameter per id, so chunks of 2000 stay under SQL
            // Server's limit of 2100 parameters per statement.
            foreach (var chunk in rel_ids_to_del.ToChunk(2000))
            {
                await connection.ExecuteAsync(@"
                DELETE FROM dmdb_Player_PlayerProfile 
                WHERE id IN @ids;
            ", new { ids = chunk }, transaction);
            }

            // Except yields distinct ids, so a player listed twice is linked once.
            var rel_to_add = valid_player_ids.Except(curr_p_pr_list.Select(x => x.playerId))
                .Select(x => new dmdb_Player_PlayerProfile
                {
                    playerId = x,
                    playerProfileId = profile_dto.Id
                }).ToList();

            await connection.ExecuteAsync(@"
                INSERT INTO dmdb_Player_PlayerProfile (playerId, playerProfileId) 
                OUTPUT INSERTED.id 
                VALUES (@playerId, @playerProfileId);
            ", rel_to_add, transaction);
        }

        /// <summary>
        /// Deletes a profile and its whole subtree; failures throw rather than returning false.
        /// </summary>
        public async Task<bool> DeletePlayerProfileAsync(int api_client_id, int id)
        {
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);
            await connection.OpenAsync();
            await using var transaction = await connection.BeginTransactionAsync();
            try
            {
                var profile = await ReadPlayerProfile(api_client_id, id, connection, transaction);
                if (profile == null)
                {
                    throw new PublicBusinessException($"PlayerProfile with id={id} not found");
                }

                // A row count other than 1 is treated as an error.
                var deleted = await connection.ExecuteAsync(@"
                    DELETE FROM dmdb_PlayerProfiles 
                    WHERE apiUserId = @api_client_id AND id = @id; 
                ", new { api_client_id, id }, transaction);

                if (deleted != 1)
                    throw new PublicBusinessException($"Failed to delete PlayerProfile with id={id}");

                // Builds the prefix that descendants' paths start with; the trailing delimiter is
                // trimmed so "1/2/" and "1/2" both give "1/2/5" for id 5.
                var path = string.IsNullOrEmpty(profile.pathToRootId)
                    ? $"{id}"
                    : $"{profile.pathToRootId.TrimEnd(DELIMITER)}{DELIMITER}{id}";

                // Removes direct children (path equal to the prefix) and deeper descendants (path
                // starting with prefix plus '/').
                await connection.ExecuteAsync(@"
                    DELETE FROM dmdb_PlayerProfiles 
                    WHERE apiUserId = @api_client_id AND (pathToRootId = @path OR pathToRootId LIKE @path + '/%'); 
                ", new { api_client_id, id = id.ToString(), path }, transaction);

                await transaction.CommitAsync();

                return true;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns one profile with its links, or the mapping of null when the client owns no
        /// profile with that id.
        /// </summary>
        private async Task<PlayerProfileDto> GetPlayerProfileAsync(int api_client_id, int id, IDbConnection connection, IDbTransaction transaction = null)
        {
            var data = (await ReadProfilesAsync(connection, @" 
                SELECT * FROM dmdb_PlayerProfiles as pr
                    LEFT JOIN dmdb_Player_PlayerProfile p_pr ON pr.id = p_pr.playerProfileId
                    LEFT JOIN dmdb_PlayerProfile_MediaPlan pr_mp ON pr.id = pr_mp.playerProfileId
                WHERE pr.apiUserId = @api_client_id AND pr.id = @id; 
            ", new { api_client_id, id }, transaction)).SingleOrDefault();

            return _mapper.Map<PlayerProfileDto>(data);
        }

        /// <summary>
        /// Runs a query that joins profiles to player links and media plan links, and folds the
        /// joined rows back into one object per profile.
        /// </summary>
        private static async Task<IEnumerable<dmdb_PlayerProfiles>> ReadProfilesAsync(IDbConnection connection, string query, object param = null, IDbTransaction transaction = null)
        {
            // Dapper builds a new profile object per row; splitOn "Id" marks the columns where
            // each joined table's fields begin, and a side of the LEFT JOIN with no match arrives
            // as null.
            var result = await connection.QueryAsync<dmdb_PlayerProfiles, dmdb_Player_PlayerProfile, dmdb_PlayerProfile_MediaPlan, dmdb_PlayerProfiles>(query, (pr, p_pr, pr_mp) =>
            {
                pr.dmdb_Player_PlayerProfile.Add(p_pr);
                pr.dmdb_PlayerProfile_MediaPlan.Add(pr_mp);
                return pr;
            }, param: param, transaction: transaction, splitOn: "Id");

            // The two joins multiply rows: a profile with 3 players and 2 media plans comes back
            // as 6 rows, each player link repeated twice and each plan three times. Grouping by
            // profile id and then by link id keeps one of each.
            return result.GroupBy(x => x.id).Select(profile_group =>
            {
                // Nulls come from LEFT JOIN rows where that side had no match.
                var p_pr = profile_group.SelectMany(x => x.dmdb_Player_PlayerProfile).Where(x => x != null).GroupBy(p_pr => p_pr.id).Select(g => g.First()).ToList();
                var pr_mp = profile_group.SelectMany(x => x.dmdb_PlayerProfile_MediaPlan).Where(x => x != null).GroupBy(pr_mp => pr_mp.id).Select(g => g.First()).ToList();

                // The first row's object is kept and given the merged lists; the other row objects
                // are dropped.
                var profile_dm = profile_group.First();
                profile_dm.dmdb_Player_PlayerProfile = p_pr;
                profile_dm.dmdb_PlayerProfile_MediaPlan = pr_mp;

                return profile_dm;
            }).ToList();
        }

        /// <summary>
        /// Reads only the profile row, without links; returns null if the client owns no such id.
        /// </summary>
        private static async Task<dmdb_PlayerProfiles> ReadPlayerProfile(int api_client_id, int id, IDbConnection connection, IDbTransaction transaction = null)
        {
            return await connection.QuerySingleOrDefaultAsync<dmdb_PlayerProfiles>(@"
                SELECT * FROM dmdb_PlayerProfiles 
                WHERE id = @id AND apiUserId = @api_client_id; 
            ", new { api_client_id, id }, transaction);
        }

        /// <summary>
        /// Returns true when another profile of the client has the same name in the same group,
        /// where profiles with an empty address and those with an address form separate groups.
        /// Comparison is in memory and case-sensitive; a row with the DTO's own id is skipped so an
        /// update can keep its name.
        /// </summary>
        private static async Task<bool> CheckUniqueName(int api_client_id, PlayerProfileDto profile_dto, IDbConnection connection, IDbTransaction transaction = null)
        {
            var profiles = await connection.QueryAsync<dmdb_PlayerProfiles>(@"
                SELECT * FROM dmdb_PlayerProfiles 
                WHERE apiUserId = @api_client_id; 
            ", new { api_client_id }, transaction);

            var is_not_shop = string.IsNullOrEmpty(profile_dto.Address);
            return profiles.Where(x => string.IsNullOrEmpty(x.address) == is_not_shop)
                .Any(x => x.name == profile_dto.Name && x.id != profile_dto.Id);
        }

        /// <summary>
        /// Accepts an empty path as a root; otherwise the last id must be an existing profile of
        /// the client whose own path plus its id equals the requested path. Example: parent 7 with
        /// path "1/3" requires "1/3/7"; a root parent 7 requires exactly "7".
        /// </summary>
        private static async Task ValidatePathToRootByParent(int api_client_id, int profile_id, string new_root_path, IDbConnection connection, IDbTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(new_root_path)) return;

            // A non-empty path yields at least one id, so Last below always has an element.
            var new_path_ids = RootPathToIdList(new_root_path);
            var new_parent_id = new_path_ids.Last();
            var new_parent_profile = await ReadPlayerProfile(api_client_id, new_parent_id, connection, transaction);
            if (new_parent_profile == null)
            {
                throw new PublicBusinessException($"Parent PlayerProfile with id='{new_parent_id}' not found");
            }

            // Compares against the parent's stored path with a trailing delimiter trimmed, so a
            // stored "1/3/" also accepts "1/3/7".
            if (!string.IsNullOrEmpty(new_parent_profile.pathToRootId) &&
                (new_root_path != $"{new_parent_profile.pathToRootId.TrimEnd(DELIMITER)}{DELIMITER}{new_parent_profile.id}"))
            {
                throw new PublicBusinessException($"Parent PlayerProfile with id='{new_parent_id}' has different root path");
            }

            var new_parent_profile_path = new_parent_profile.pathToRootId;

            // проверяем что профиль не является родителем
            var parent_profile_path_ids = RootPathToIdList(new_parent_profile_path);
            // A profile cannot be placed under itself or one of its own descendants, which would
            // make a cycle. For a create, profile_id is 0, and 0 never appears in a parsed path of
            // real ids.
            if (parent_profile_path_ids.Contains(profile_id) || new_parent_id == profile_id)
            {
                // The parent's ancestors holding profile_id mean the parent lies in this profile's
                // own subtree.
                throw new PublicBusinessException($"Parent PlayerProfile with id='{new_parent_id}' is already child of '{profile_id}'");
            }

            // проверяем совместимость с родительским профилем
            if (string.IsNullOrEmpty(new_parent_profile_path)) // если родитель корневой...
            {
                // A root parent only fits a path of exactly its own id, so "3/7" under root 7 is
                // rejected.
                if (new_path_ids.Count != 1)
                    throw new PublicBusinessException($"Parent PlayerProfile is root, but " +
                        $"requested PathToRootId='{new_root_path}' does not match ParentId={new_parent_id}");
            }
            else if (!new_root_path.Equals($"{new_parent_profile_path.TrimEnd(DELIMITER)}{DELIMITER}{new_parent_id}"))
                throw new PublicBusinessException($"Parent PathToRootId='{new_parent_profile_path}' does not match requested PathToRootId='{new_root_path}'");
        }

        /// <summary>
        /// Splits a '/'-separated path into ids; empty input gives an empty list, and any part that
        /// is not an integer fails the request.
        /// </summary>
        private static List<int> RootPathToIdList(string root_path_ids)
        {
            if (string.IsNullOrEmpty(root_path_ids)) return new List<int>();

            return root_path_ids.Split(DELIMITER).Select(id_string =>
            {
                // An empty part also fails, so "1/3/" with a trailing delimiter or "1//3" is
                // rejected here.
                if (!int.TryParse(id_string, out var id))
                    throw new BusinessException(HttpStatusCode.BadRequest, "Failed to root parse id 'root_path_ids'");

                return id;
            }).ToList();
        }
    }
}
