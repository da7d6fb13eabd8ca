/*
 * Handles the create-profile command by logging an insert event that carries the whole command. It
 * then passes the client id, profile and unique-name flag unchanged to the remote players
 * integration API. The result object that API returns goes back to the MediatR caller as is. An
 * exception from the API also reaches the caller, since nothing here catches it.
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

namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    public class CreatePlayerProfileHandler : IRequestHandler<CreatePlayerProfileCommand, BusinessActionResult<PlayerProfile>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<CreatePlayerProfileHandler> _logger;

        public CreatePlayerProfileHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<CreatePlayerProfileHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<PlayerProfile>> Handle(
            CreatePlayerProfileCommand request,
            CancellationToken cancellation_token)
        {
            // The log entry is written before the remote call, so it exists even when that call
            // later fails or throws.
            _logger.ApiLog(LoggingEvents.InsertItem, "Executing create player profile {request}", request);
            return await _remotePlayersIntegrationApi.CreatePlayerProfileAsync(
                request.ApiClientId, 
                request.PlayerProfile, 
                request.CheckUniqueName);
        }
    }
}
