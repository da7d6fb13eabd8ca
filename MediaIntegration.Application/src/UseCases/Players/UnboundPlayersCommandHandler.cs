/*
 * Handles UnboundPlayersCommand by logging an update event that carries the command. It then hands
 * the client id and the player id list to the remote players integration API. The
 * GroupUpdateResult<int> that the API returns goes back to the caller unchanged, and the handler
 * holds only the injected API and logger.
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
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Players
{
    public class UnboundPlayersCommandHandler
        : IRequestHandler<UnboundPlayersCommand, BusinessActionResult<GroupUpdateResult<int>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<UpdatePlayerHandler> _logger;

        public UnboundPlayersCommandHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<UpdatePlayerHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger                      = logger;
        }

        public async Task<BusinessActionResult<GroupUpdateResult<int>>> Handle(
            UnboundPlayersCommand request,
            CancellationToken     cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.UpdateItem, "Executing unbound players {request}", request);
            // The call is awaited, so any exception from the API is raised from Handle.
            return  await _remotePlayersIntegrationApi.UnboundPlayersAsync(request.ApiClientId, request.PlayerIds);
        }
    }
}
