/*
 * Handles the delete-profile command by logging a delete event that carries the command. It then
 * forwards the client id and profile id to the remote players integration API and returns that
 * API's result unchanged. The handler holds only the injected API and logger, and any exception
 * from the API reaches the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using CommonUtils;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    public class DeletePlayerProfileHandler : IRequestHandler<DeletePlayerProfileCommand, BusinessActionResult>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<DeletePlayerProfileHandler> _logger;

        public DeletePlayerProfileHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<DeletePlayerProfileHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult> Handle(
            DeletePlayerProfileCommand request,
            CancellationToken cancellation_token)
        {
            // Logging first means each attempt is recorded, even one that then fails remotely.
            _logger.ApiLog(LoggingEvents.DeleteItem, "Executing delete player profile {request}", request);
            return await _remotePlayersIntegrationApi.DeletePlayerProfileAsync(request.ApiClientId, request.Id);
        }
    }
}
