/*
 * Fetches a single media plan. The command holds the client id and the plan id, and the validator
 * rejects 0 for either. The handler returns the MediaPlanInfo result of
 * IMediaPlanIntegrationApi.ReadMediaPlanAsync without logging or altering it.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class ReadMediaPlanCommand : IRequest<BusinessActionResult<MediaPlanInfo>>
    {
        public int ApiClientId { get; }
        public int Id { get; }

        /// <summary>
        /// The constructor performs no checks. A command with Id 0 can be built, and it is rejected
        /// only by ReadMediaPlanValidator.
        /// </summary>
        public ReadMediaPlanCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }

        public override string ToString()
        {
            // The output has the form ReadMediaPlanCommand: {"ApiClientId":4,"Id":12}.
            var log = JsonConvert.SerializeObject(this);
            return $"ReadMediaPlanCommand: {log}";
        }
    }

    public class ReadMediaPlanValidator : AbstractValidator<ReadMediaPlanCommand>
    {
        public ReadMediaPlanValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();

            // NotEmpty on an int fails only on the default 0, so negative ids pass.
            RuleFor(x => x.Id)
                .NotEmpty();
        }
    }

    public class ReadMediaPlanHandler : IRequestHandler<ReadMediaPlanCommand, BusinessActionResult<MediaPlanInfo>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;

        public ReadMediaPlanHandler(IMediaPlanIntegrationApi media_plan_integration_api)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
        }

        public async Task<BusinessActionResult<MediaPlanInfo>> Handle(ReadMediaPlanCommand request, CancellationToken cancellation_token)
        {
            return await _mediaPlanIntegrationApi.ReadMediaPlanAsync(request.ApiClientId, request.Id);
        }
    }
}
