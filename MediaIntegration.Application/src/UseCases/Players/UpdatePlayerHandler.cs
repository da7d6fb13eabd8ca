/*
 * Handles the update-player command by logging an update event that carries the whole command. It
 * then sends the client id and player to the remote players integration API and returns that API's
 * PlayerInfo result unchanged. The handler holds only the injected API and logger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using CommonUtils;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Players
{
    public class UpdatePlayerHandler : IRequestHandler<UpdatePlayerCommand, BusinessActionResult<PlayerInfo>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<UpdatePlayerHandler> _logger;

        public UpdatePlayerHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<UpdatePlayerHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger                      = logger;
        }

        public async Task<BusinessActionResult<PlayerInfo>> Handle(
            UpdatePlayerCommand request,
            CancellationToken cancellation_token)
        {
            // Logging comes before the remote call, so the attempt is recorded whatever the
            // outcome.
            _logger.ApiLog(LoggingEvents.UpdateItem, "Executing update player {request}", request);
            return await _remotePlayersIntegrationApi.UpdatePlayerAsync(request.ApiClientId, request.Player);
        }
    }
}
