/*
 * Answers the single-profile query by asking the remote players integration API for the profile
 * with the given client and profile ids, and returns that result as is. Unlike the create, update
 * and delete handlers, it writes no log entry and takes no logger.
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
    public class ReadPlayerProfileHandler : IRequestHandler<ReadPlayerProfileCommand, BusinessActionResult<PlayerProfile>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public ReadPlayerProfileHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<PlayerProfile>> Handle(
            ReadPlayerProfileCommand request,
            CancellationToken         cancellation_token)
        {
            // The call is awaited here, so any exception from the API surfaces from Handle itself.
            return await _remotePlayersIntegrationApi.GetPlayerProfileAsync(request.ApiClientId, request.PlayerProfileId);
        }
    }
}
