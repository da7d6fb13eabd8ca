/*
 * Serves ChangeMediaPlanStatusCommand through MediatR. It logs the incoming command, then passes
 * its client id, plan id, status and interval straight to the media plan integration API. It
 * returns that API's result unchanged and keeps no state beyond the injected API and logger.
 */
using System.Threading;
using System.Threading.Tasks;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.Enums;
using CommonUtils;
using MediatR;
using Microsoft.Extensions.Logging;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class ChangeMediaPlanStatusHandler : IRequestHandler<ChangeMediaPlanStatusCommand, BusinessActionResult<MediaPlanInfo>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;
        private readonly ILogger<ChangeMediaPlanStatusHandler> _logger;

        public ChangeMediaPlanStatusHandler(IMediaPlanIntegrationApi media_plan_integration_api, ILogger<ChangeMediaPlanStatusHandler> logger)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaPlanInfo>> Handle(ChangeMediaPlanStatusCommand request, CancellationToken cancellation_token)
        {
            // Logging comes before the API call, so the command is recorded even when the call
            // throws; the command object itself fills the template's placeholder.
            _logger.ApiLog(LoggingEvents.ViewRequest, "Executing change media plan status: {request}", request);
            // No validator for this command is defined alongside it, so an Interval missing for a
            // Reserved status reaches the API as is.
            return await _mediaPlanIntegrationApi.ChangeMediaPlanStatusAsync(request.ApiClientId, request.Id, request.MediaPlanStatus, request.Interval);
        }
    }
}
