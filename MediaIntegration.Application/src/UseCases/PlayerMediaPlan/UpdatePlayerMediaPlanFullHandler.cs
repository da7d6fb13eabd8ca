/*
 * Serves UpdatePlayerMediaPlanFullCommand through MediatR. It logs the command, sends the client
 * id, full player media plan, interval and optional start and end times to the remote players
 * integration API, logs the result as JSON, and returns that result unchanged.
 * UpdatePlayerMediaPlanFullValidator sets the rules, such as an end time later than the start time
 * when both are given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using CommonUtils;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanFullHandler : IRequestHandler<UpdatePlayerMediaPlanFullCommand, BusinessActionResult<PlayerMediaPlanFullResult>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<UpdatePlayerMediaPlanFullHandler> _logger;

        public UpdatePlayerMediaPlanFullHandler(IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<UpdatePlayerMediaPlanFullHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<PlayerMediaPlanFullResult>> Handle(UpdatePlayerMediaPlanFullCommand request, CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.ViewRequest, "Executing update player media plan full: \r\n {request}", request);
            var result = await _remotePlayersIntegrationApi.UpdatePlayerMediaPlanFullAsync(request.ApiClientId, request.PlayerMediaPlanFull, request.Interval, request.StartTime, request.EndTime);
            // The result is turned into a JSON string before logging so the entry shows its
            // contents; if the API call throws, this second entry is never written.
            _logger.ApiLog(LoggingEvents.ViewRequest, "Executed update player media plan full (result): \r\n {result}", JsonConvert.SerializeObject(result));
            return result;
        }
    }
}
