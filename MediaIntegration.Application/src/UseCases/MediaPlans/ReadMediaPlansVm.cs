/*
 * Lists the media plans of one API client. The command carries only the client id, and the
 * validator requires it to be non-zero. The handler returns the MediaPlanInfo collection from
 * IMediaPlanIntegrationApi.ReadMediaPlansAsync exactly as the API gives it.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class ReadMediaPlansCommand : IRequest<BusinessActionResult<IEnumerable<MediaPlanInfo>>>
    {
        public int ApiClientId { get; }

        public ReadMediaPlansCommand(int api_client_id)
        {
            ApiClientId = api_client_id;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"ReadMediaPlansCommand: {log}";
        }
    }

    public class ReadMediaPlansValidator : AbstractValidator<ReadMediaPlansCommand>
    {
        public ReadMediaPlansValidator()
        {
            // This is the only rule. ReadMediaPlansCommand(0) is rejected, while
            // ReadMediaPlansCommand(-1) passes.
            RuleFor(x => x.ApiClientId)
                .NotEmpty();
        }
    }

    public class ReadMediaPlansHandler : IRequestHandler<ReadMediaPlansCommand, BusinessActionResult<IEnumerable<MediaPlanInfo>>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;

        public ReadMediaPlansHandler(IMediaPlanIntegrationApi media_plan_integration_api)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<MediaPlanInfo>>> Handle(ReadMediaPlansCommand request, CancellationToken cancellation_token)
        {
            // No filtering, ordering or paging is applied here. The set the API returns is passed
            // straight through.
            return await _mediaPlanIntegrationApi.ReadMediaPlansAsync(request.ApiClientId);
        }
    }
}
