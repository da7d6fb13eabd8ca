/*
 * Handles deletion of a media plan. It logs the incoming DeleteMediaPlanCommand and forwards its
 * ApiClientId and Id to IMediaPlanIntegrationApi.DeleteMediaPlanAsync. It returns that call's
 * BusinessActionResult unchanged and keeps no state between requests.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class DeleteMediaPlanHandler : IRequestHandler<DeleteMediaPlanCommand, BusinessActionResult>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;
        private readonly ILogger<DeleteMediaPlanHandler> _logger;

        public DeleteMediaPlanHandler(
            IMediaPlanIntegrationApi media_plan_integration_api,
            ILogger<DeleteMediaPlanHandler> logger)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult> Handle(DeleteMediaPlanCommand request, CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.MediaItemDelete, "Executing delete media plan: {request}", request);

            // Handle does not check the ids, so they reach the API exactly as the command holds
            // them, with the client id first and the plan id second.
            return await _mediaPlanIntegrationApi.DeleteMediaPlanAsync(request.ApiClientId, request.Id);
        }
    }
}
