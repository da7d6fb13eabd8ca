/*
 * Defines a MediatR request for a single player by API client and player ID. Its validator
 * requires both IDs to be non-zero, and its handler fetches the player through
 * IRemotePlayersIntegrationApi and returns the result as is.
 */
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Players
{
    public class ReadPlayerCommand : IRequest<BusinessActionResult<PlayerInfo>>
    {
        public int ApiClientId { get; }
        public int PlayerId { get; }

        public ReadPlayerCommand(int api_client_id, int player_id)
        {
            ApiClientId = api_client_id;
            PlayerId = player_id;
        }

        public override string ToString()
        {
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(ReadPlayerCommand)}: {serializedObject}";
        }
    }

    public class ReadPlayerValidator : AbstractValidator<ReadPlayerCommand>
    {
        public ReadPlayerValidator()
        {
            // NotEmpty rejects only 0, so negative IDs pass these rules.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerId).NotEmpty();
        }
    }

    public class ReadPlayerHandler : IRequestHandler<ReadPlayerCommand, BusinessActionResult<PlayerInfo>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public ReadPlayerHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<PlayerInfo>> Handle(
            ReadPlayerCommand request, CancellationToken cancellation_token)
        {
            // Whatever the API reports for an unknown player is returned unchanged; the
            // cancellation token is not forwarded.
            return await _remotePlayersIntegrationApi.GetPlayerAsync(request.ApiClientId, request.PlayerId);
        }
    }
}
