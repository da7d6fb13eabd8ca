/*
 * Handles the update-profile command by logging an update event that carries the command. It then
 * passes the client id, profile and unique-name flag to the remote players integration API. The
 * handler keeps no state of its own and returns the API's result object to the MediatR caller
 * without inspecting it.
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
    public class UpdatePlayerProfileHandler 
        : IRequestHandler<UpdatePlayerProfileCommand, BusinessActionResult<PlayerProfile>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<UpdatePlayerProfileHandler> _logger;

        public UpdatePlayerProfileHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<UpdatePlayerProfileHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<PlayerProfile>> Handle(
            UpdatePlayerProfileCommand request,
            CancellationToken                 cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.UpdateItem, "Executing update player profile {request}", request);
            // Whether names are checked for uniqueness is up to the API, driven by
            // CheckUniqueName; this handler only forwards the flag.
            return await _remotePlayersIntegrationApi.UpdatePlayerProfileAsync(
                       request.ApiClientId,
                       request.PlayerProfile,
                       request.CheckUniqueName);
        }
    }
}
