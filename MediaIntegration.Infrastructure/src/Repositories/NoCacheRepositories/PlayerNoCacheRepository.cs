/*
 * Reads and changes remote player rows in SQL Server through Dapper, with no cache in front, and
 * maps them to and from PlayerDto with AutoMapper. Each public method restricts its work to
 * players whose apiUserId equals the given client id. Single-player reads and the single update
 * share ReadPlayerByIdAsync and ReadPlayersAsync, which join each player to its state row and fold
 * repeated rows. Group operations split id lists into chunks of 2000 and report ids they could not
 * touch as rejected items. A schedule id is checked against the client's schedules from
 * IApiUserRepository before any player is pointed at it.
 */
using AutoMapper;
using CommonUtils.Exceptions;
using Dapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.Rp;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Infrastructure.DataModels;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommonUtils.Helpers.Collections;

namespace MediaIntegration.Infrastructure.Repositories.NoCacheRepositories
{
    public class PlayerNoCacheRepository : IPlayerRepository
    {
        /// <summary>
        /// Supplies the connection string; each method opens its own short-lived SqlConnection from
        /// it.
        /// </summary>
        private readonly ApiServiceConfig _config;
        private readonly IMapper _mapper;
        /// <summary>
        /// Used only to load the client's schedules and to check that the client exists before
        /// changes.
        /// </summary>
        private readonly IApiUserRepository _apiUserRepository;

        public PlayerNoCacheRepository(
            ApiServiceConfig config,
            IMapper mapper,
            IApiUserRepository api_user_repository)
        {
            _config = config;
            _mapper = mapper;
            _apiUserRepository = api_user_repository;
        }

        public async Task<IEnumerable<PlayerDto>>
            GetAllPlayersAsync(int api_client_id)
        {
            // The connection is not opened here; Dapper opens a closed connection for the query
            // and closes it again.
            using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                var query = "SELECT * FROM dmdb_Players AS players " +
                            "LEFT JOIN dmdb_PlayerStates AS states ON players.id = states.playerId " +
                            "WHERE players.apiUserId = @api_client_id;";

                var param = new {api_client_id};
                
                // The LEFT JOIN keeps players that have no state row, and ReadPlayersAsync returns
                // each player once.
                var data_models = await ReadPlayersAsync(
                    connection, query, param);
                
                return _mapper.Map<IEnumerable<PlayerDto>>(data_models);
            }

        }

        public async Task<PlayerDto> GetPlayerAsync(int api_client_id, int player_id)
        {
            using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                // Yields null when the player does not exist or belongs to another client.
                var data_model = await ReadPlayerByIdAsync(api_client_id, player_id, connection);
                return _mapper.Map<PlayerDto>(data_model);
            }
        }

        public async Task<PlayerDto> 
            UpdatePlayerAsync(int api_client_id, PlayerDto player_dto)
        {
            // Mapped first so that the update parameters and the id used for the re-read come from
            // the same object.
            var data_model = _mapper.Map<dmdb_Players>(player_dto);
            
            var api_user = await _apiUserRepository.GetApiUserAsync(api_client_id);
            // A null ScheduleId skips the check; a set one must be among the client's schedules,
            // so a player cannot be given another client's schedule.
            if (player_dto.ScheduleId != null
                && api_user.ApiUserSchedules.All(x => x.ScheduleId != player_dto.ScheduleId.Value))
            {
                throw new PublicBusinessException(
                    $"Schedule with id '{player_dto.ScheduleId}' not found");
            }
            
            using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                // Opened explicitly because a transaction can only be started on an open
                // connection.
                await connection.OpenAsync();
                
                await using (var transaction = await connection.BeginTransactionAsync())
                {
                    dmdb_Players updated_data_model;
                    try
                    {
                        // apiUserId is only in the WHERE clause, so the update cannot move a
                        // player to another client, and an id owned by someone else matches no
                        // row.
                        var query = "UPDATE dmdb_Players SET extName = @extName, scheduleId = @scheduleId, " +
                                    " activated = @activated, requestPeriod = @requestPeriod, playbackEnabled = @playbackEnabled " +
                                    "WHERE apiUserId = @api_client_id AND id = @id";

                        await connection.ExecuteAsync(query, new
                        {
                            api_client_id,
                            data_model.id,
                            data_model.extName,
                            data_model.scheduleId,
                            data_model.activated,
                            
                            data_model.requestPeriod,
                            data_model.playbackEnabled
                        }, transaction);
                        
                        // Read on the same transaction so the re-read sees the uncommitted update
                        // and returns the row as stored.
                        updated_data_model = await ReadPlayerByIdAsync(api_client_id, data_model.id, connection, transaction);
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }

                    // Checked after the commit: a player id that matched no row leaves the update
                    // at zero rows and the re-read at null, so nothing changed and the caller gets
                    // an error instead of a null DTO.
                    if (updated_data_model == null)
                    {
                        throw new PublicBusinessException(
                            $"Failed to update player with id={data_model.id}");
                    }

                    return _mapper.Map<PlayerDto>(updated_data_model);
                }
            }
        }
        
        public async Task<GroupUpdateResult<int>> UnboundPlayersAsync(
            int api_client_id, List<int> player_ids)
        {
            var api_user = await _apiUserRepository.GetApiUserAsync(api_client_id);

            // Fails early for an unknown client before any connection is opened.
            if (api_user == null)
            {
                throw new PublicBusinessException(
                    $"Api user with id '{api_client_id}' not found");
            }
            
            var result = new GroupUpdateResult<int>();
            
            using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                await connection.OpenAsync();
                await using (var transaction = await connection.BeginTransactionAsync())
                {
                    try
                    {
                        var find_ids_query = @"
                SELECT * FROM dmdb_Players
                WHERE apiUserId = @api_client_id AND id IN @player_ids; ";

                        // Dapper expands "IN @player_ids" into one parameter per element, which is
                        // why this lookup and the update loop below split ids into chunks.
                        var found_ids = new List<int>();
                        foreach (var ids_chunk in player_ids.ToChunk(2000))
                        {
                            // Each chunk returns only the ids that belong to this client, so ids
                            // owned by others end up rejected.
                            found_ids.AddRange(await connection.QueryAsync<int>(find_ids_query,
                                new {api_client_id, player_ids = ids_chunk}, transaction));
                        }
                        
                        // Except works on distinct values, so duplicates collapse; e.g. requesting
                        // [5,5,7] with only 5 found gives rejected [7] and success [5].
                        var rejected_ids = player_ids.Except(found_ids).ToList();
                        var success_ids = player_ids.Except(rejected_ids).ToList();
                        
                        // The result is filled before the changes run but is only returned if the
                        // commit succeeds, because a failure rethrows after rollback.
                        result.UpdatedItems = new ObservableCollection<int>(success_ids);
                        result.RejectedItems = new ObservableCollection<RejectedItem<int>>(rejected_ids.Select(x =>
                            new RejectedItem<int>(x, ReasonType.NotFound)));

                        foreach (var bunch_ids in success_ids.ToChunk(2000))
                        {
                            // Removes the player's media plan and profile links and clears
                            // schedule, sync and playback; the UPDATE does not filter on apiUserId
                            // because these ids already passed the client lookup.
                            var query = @"
                DELETE FROM dmdb_Player_MediaPlan
                WHERE playerId in @ids;

                DELETE FROM dmdb_Player_PlayerProfile
                WHERE playerId in @ids;

                UPDATE dmdb_Players
                SET scheduleId      = null,
                    activated       = 0,
                    playbackEnabled = 0
                WHERE id IN @ids; ";

                            await connection.ExecuteAsync(query, new {ids = bunch_ids}, transaction);
                        }

                        // All chunks share one transaction, so a failure in any chunk undoes every
                        // earlier chunk.
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
                
                return result;
            }
        }

        public async Task<GroupUpdateResult<int>> UpdatePlayersGroupParamsAsync(
            int api_client_id, List<int> player_ids, PlayerGroupParams group_params)
        {
            List<int> updated_ids;

            // Builds the SET fragments from only the parameters that have a value; e.g.
            // SyncEnabled true and PlaybackEnabled false give "activated=1" and
            // "playbackEnabled=0".
            List<string> GetSqlQueryPlayerGroupParams()
            {
                var sql_params = new List<string>();

                if (group_params.ScheduleId.HasValue)
                {
                    switch (group_params.ScheduleId)
                    {
                        // -1 clears the schedule; any positive value sets it; 0 and other negative
                        // values are rejected.
                        case -1:
                            sql_params.Add("scheduleId=NULL");
                            break;
                        case int schedule_id when schedule_id > 0:
                            // The value written into the SQL text is an int matched by the
                            // pattern, not free text; only the client id and player ids are sent
                            // as parameters.
                            sql_params.Add($"scheduleId={schedule_id}");
                            break;
                        default:
                            throw new PublicBusinessException("Invalid 'scheduleId' value");
                    }
                }

                if (group_params.SyncEnabled.HasValue)
                {
                    var activated = group_params.SyncEnabled.Value ? 1 : 0;
                    sql_params.Add($"activated={activated}");
                }

                if (group_params.PlaybackEnabled.HasValue)
                {
                    var playback_enabled = group_params.PlaybackEnabled.Value ? 1 : 0;
                    sql_params.Add($"playbackEnabled={playback_enabled}");
                }

                return sql_params;
            }

            var set_params = GetSqlQueryPlayerGroupParams();
            // A request with nothing to set fails before any database or repository call.
            if (!set_params.Any())
            {
                throw new PublicBusinessException("No params to update");
            }

            // Only a positive schedule needs the ownership check; clearing with -1 does not.
            if (group_params.ScheduleId.HasValue && group_params.ScheduleId.Value > 0)
            {
                var api_user = await _apiUserRepository.GetApiUserAsync(api_client_id);
                if (api_user == null
                    || api_user.ApiUserSchedules.All(x => x.ScheduleId != group_params.ScheduleId.Value))
                {
                    throw new PublicBusinessException(
                        $"Schedule with id '{group_params.ScheduleId}' not found");
                }
            }

            // OUTPUT INSERTED.id makes the UPDATE return one row per changed player, which is why
            // it is run with QueryAsync<int> and not ExecuteAsync.
            var sb = new StringBuilder()
                .Append("UPDATE dmdb_Players SET ")
                .Append(string.Join(", ", set_params))
                .Append(" OUTPUT INSERTED.id")
                .Append(" WHERE apiUserId = @api_client_id AND id IN @player_ids");

            using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                // Chunks of 2000 ids keep each command under the limit of 2100 parameters.
                updated_ids = new List<int>();
                // No transaction is used here, so each chunk commits on its own and earlier chunks
                // stay applied if a later one throws.
                foreach (var bunch_ids in player_ids.ToChunk(2000))
                    updated_ids.AddRange(await connection.QueryAsync<int>(sb.ToString(), new {api_client_id, player_ids = bunch_ids}));

                // A requested id that was not returned, because it is not this client's or does
                // not exist, is reported as NotFound. For example, requesting [3,4] and
                // getting [3] back rejects 4.
                var rejected_ids = player_ids.Where(x => !updated_ids.Contains(x))
                    .Select(x => new RejectedItem<int>(x, ReasonType.NotFound));
                
                return new GroupUpdateResult<int>
                {
                    UpdatedItems = new ObservableCollection<int>(updated_ids),
                    RejectedItems = new ObservableCollection<RejectedItem<int>>(rejected_ids)
                };
            }
        }

        /// <summary>
        /// Runs a query that returns the affected ids. Any input id not returned is rejected as
        /// CommitError with the given message.
        /// </summary>
        private async Task<GroupUpdateResult<int>> GroupUpdateAsync(
            IEnumerable<int> ids, string query, object param, string error_message)
        {
            // Unlike the public group methods, the query and its parameters come from the caller,
            // so scoping to a client depends on the query passed in.
            using (var connection = new SqlConnection(_config.PelrodexConnectionString))
            {
                // AsList reuses Dapper's buffered list when it already is one, and the list is
                // read again by Except below.
                var updated_ids = (await connection.QueryAsync<int>(
                    query, param)).AsList();

                return new GroupUpdateResult<int>
                {
                    UpdatedItems = new ObservableCollection<int>(updated_ids),
                    RejectedItems = new ObservableCollection<RejectedItem<int>>(ids.Except(updated_ids)
                        .Select(x => new RejectedItem<int>(x, ReasonType.CommitError, error_message)))
                };
            }
        }
        
        /// <summary>
        /// The optional transaction lets UpdatePlayerAsync read inside its own transaction; other
        /// callers read without one.
        /// </summary>
        private async Task<dmdb_Players>
            ReadPlayerByIdAsync(int api_user_id, int player_id,
                IDbConnection connection, DbTransaction transaction=null)
        {
            var query = " SELECT * FROM dmdb_Players AS players " +
                        " LEFT JOIN dmdb_PlayerStates AS states ON players.id = states.playerId " +
                        " WHERE players.apiUserId = @api_user_id AND players.id = @player_id;";

            var data_models = await ReadPlayersAsync(
                connection, query, new {api_user_id, player_id}, transaction);
            // Gives null when no player matches; the grouping in ReadPlayersAsync keeps repeated
            // join rows for one player from making this throw.
            return data_models.SingleOrDefault();
        }
        
        private async Task<IEnumerable<dmdb_Players>> ReadPlayersAsync(
            IDbConnection connection, string query, object param = null, DbTransaction transaction = null)
        {
            // Dapper splits each joined row into a player and its state; with the LEFT JOIN a
            // player with no state row can get a null state, and the final true buffers all rows
            // before returning.
            var data_models = await connection.QueryAsync<dmdb_Players, dmdb_PlayerStates, dmdb_Players>(query,
                (player, states) =>
                {
                    // Attaches the state to the player object built for that row, so each row
                    // yields a separate player instance.
                    player.dmdb_PlayerStates = states;
                    return player;
                }, param, transaction, true);

            // A player with several state rows appears once with the state of its first row;
            // GroupBy keeps the order in which ids first appear.
            return data_models.GroupBy(x => x.id)
                .Select(g => g.First());
        }
    }
}
