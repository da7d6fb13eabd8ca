/*
 * Serves the profile list query by passing the client id and filter parameters straight to the
 * remote players integration API, and returns the paged result it produces. Paging and filtering
 * are left to that API; this handler neither logs nor alters the page.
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
    public class ReadPlayerProfilesHandler 
        : IRequestHandler<ReadPlayerProfilesCommand, BusinessActionResult<PagingResult<PlayerProfile>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public ReadPlayerProfilesHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<PagingResult<PlayerProfile>>> Handle(
            ReadPlayerProfilesCommand request,
            CancellationToken         cancellation_token)
        {
            // The filter object is passed on as received, null included, since its validator does
            // not check it.
            return await _remotePlayersIntegrationApi.GetPlayerProfilesAsync(
                       request.ApiClientId,
                       request.FilterParams);
        }
    }
}
