/*
 * Handles the group-parameters command by logging an update event that carries the command. It
 * then passes the client id, player id list and group parameters to the remote players integration
 * API in one call. The API's GroupUpdateResult<int> comes back to the MediatR caller unchanged, so
 * any per-player outcome is whatever the API reports.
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

namespace MediaIntegration.Application.UseCases.Players
{
    public class UpdatePlayersGroupParamsHandler
        : IRequestHandler<UpdatePlayersGroupParamsCommand, BusinessActionResult<GroupUpdateResult<int>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<UpdatePlayerHandler> _logger;

        public UpdatePlayersGroupParamsHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<UpdatePlayerHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger                      = logger;
        }

        public async Task<BusinessActionResult<GroupUpdateResult<int>>> Handle(
            UpdatePlayersGroupParamsCommand request,
            CancellationToken               cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.UpdateItem, "Executing update players group params {request}", request);
            // All players go in a single call; the handler does not loop over the ids or split
            // them into batches.
            return await _remotePlayersIntegrationApi.UpdatePlayersGroupParamsAsync(
                       request.ApiClientId, 
                       request.PlayerIds,
                       request.GroupParams);
        }
    }
}
