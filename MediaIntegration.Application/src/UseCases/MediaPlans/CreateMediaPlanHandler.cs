/*
 * Serves CreateMediaPlanCommand through MediatR by logging the command and handing its client id,
 * plan and interval to the media plan integration API, whose BusinessActionResult is returned as
 * is.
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
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class CreateMediaPlanHandler : IRequestHandler<CreateMediaPlanCommand, BusinessActionResult<MediaPlanInfo>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;
        private readonly ILogger<CreateMediaPlanHandler> _logger;

        public CreateMediaPlanHandler(IMediaPlanIntegrationApi media_plan_integration_api, ILogger<CreateMediaPlanHandler> logger)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaPlanInfo>> Handle(CreateMediaPlanCommand request, CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.InsertRequest, "Executing create media plan {request}", request);
            // Interval goes through unchanged; CreateMediaPlanValidator demands it only when the
            // plan's Status is Reserved, so for other statuses it may arrive here as null.
            return await _mediaPlanIntegrationApi.CreateMediaPlanAsync(request.ApiClientId, request.MediaPlan, request.Interval);
        }
    }
}
