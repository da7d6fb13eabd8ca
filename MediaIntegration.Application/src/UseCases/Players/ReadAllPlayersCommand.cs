/*
 * Defines a MediatR request for a page of players under an API client, filtered by
 * PlayerFilterParams. Its handler relays both values to IRemotePlayersIntegrationApi and returns
 * the result unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Players
{
    public class ReadAllPlayersCommand : IRequest<BusinessActionResult<PagingResult<PlayerInfo>>>
    {
        public int ApiClientId { get; }
        public PlayerFilterParams FilterParams { get; }

        public ReadAllPlayersCommand(int api_client_id, PlayerFilterParams filter_params)
        {
            ApiClientId = api_client_id;
            // Stored as given, null included; nothing in this request checks it.
            FilterParams = filter_params;
        }

        public override string ToString()
        {
            // FilterParams is serialized along with the rest, so its fields appear in this text.
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(ReadAllPlayersCommand)}: {serializedObject}";
        }
    }

    public class ReadAllPlayersHandler : IRequestHandler<ReadAllPlayersCommand,
        BusinessActionResult<PagingResult<PlayerInfo>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public ReadAllPlayersHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<PagingResult<PlayerInfo>>> Handle(
            ReadAllPlayersCommand request, CancellationToken cancellation_token)
        {
            // Paging and filtering happen behind GetPlayersAsync; this handler only relays.
            return await _remotePlayersIntegrationApi.GetPlayersAsync(request.ApiClientId, request.FilterParams);
        }
    }
}
