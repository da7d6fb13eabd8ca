/*
 * Serves UpdatePlayerMediaPlanSpotsCommand through MediatR by passing its client id, plan id,
 * spots and time window to the player media plan integration API and returning that result
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using CommonUtils;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanSpotsHandler : IRequestHandler<UpdatePlayerMediaPlanSpotsCommand, BusinessActionResult<GroupUpdateResult<Spot>>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly ILogger<UpdatePlayerMediaPlanSpotsHandler> _logger;

        public UpdatePlayerMediaPlanSpotsHandler(IPlayerMediaPlanIntegrationApi player_media_plan_integration_api,
            ILogger<UpdatePlayerMediaPlanSpotsHandler> logger)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<GroupUpdateResult<Spot>>> Handle(UpdatePlayerMediaPlanSpotsCommand request, CancellationToken cancellation_token)
        {
            // No log entry is written before or after this call, so neither the command nor its
            // result is recorded by this handler.
            return await _playerMediaPlanIntegrationApi.UpdateMediaPlanSpotsAsync(request.ApiClientId, request.Id, request.Spots, request.StartTime, request.EndTime);
        }
    }
}
