/*
 * Updates a media plan. The command pairs the client id with a MediaPlan model. The validator
 * requires a non-zero client id and a non-null plan whose Id is not empty. The handler logs the
 * command under LoggingEvents.MediaPlanUpdate and then returns the MediaPlanInfo result of
 * IMediaPlanIntegrationApi.UpdateMediaPlanAsync. The plan to change is identified by MediaPlan.Id,
 * since the command has no separate id property.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class UpdateMediaPlanCommand : IRequest<BusinessActionResult<MediaPlanInfo>>
    {
        public int ApiClientId { get; }
        public MediaPlan MediaPlan { get; }

        public UpdateMediaPlanCommand(int api_client_id, MediaPlan media_plan)
        {
            ApiClientId = api_client_id;
            MediaPlan = media_plan;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"UpdateMediaPlanCommand: {log}";
        }
    }

    public class UpdateMediaPlanValidator : AbstractValidator<UpdateMediaPlanCommand>
    {
        public UpdateMediaPlanValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();

            // ChildRules declares the nested rule inline instead of in a separate validator class.
            // A null plan is reported by NotNull, and a plan whose Id has its default value fails
            // the NotEmpty rule.
            RuleFor(x => x.MediaPlan)
                .NotNull()
                .ChildRules(x => 
                {
                    x.RuleFor(i => i.Id)
                        .NotEmpty();
                });
        }
    }

    public class UpdateMediaPlanHandler : IRequestHandler<UpdateMediaPlanCommand, BusinessActionResult<MediaPlanInfo>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;
        private readonly ILogger<UpdateMediaPlanHandler> _logger;

        public UpdateMediaPlanHandler(IMediaPlanIntegrationApi media_plan_integration_api, ILogger<UpdateMediaPlanHandler> logger)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaPlanInfo>> Handle(UpdateMediaPlanCommand request, CancellationToken cancellation_token)
        {
            // The log entry is written before the API call, so it appears even when the update
            // fails.
            _logger.ApiLog(LoggingEvents.MediaPlanUpdate, "Executing update media plan: {request}", request);

            return await _mediaPlanIntegrationApi.UpdateMediaPlanAsync(request.ApiClientId, request.MediaPlan);
        }
    }
}
