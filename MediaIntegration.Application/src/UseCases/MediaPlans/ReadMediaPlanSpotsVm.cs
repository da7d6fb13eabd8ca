/*
 * Reads the spots of one media plan. The command carries the client id and the plan id, and the
 * validator requires both to be non-zero. The handler calls
 * IMediaPlanIntegrationApi.ReadMediaPlanSpotsAsync and returns its Spot collection wrapped in
 * BusinessActionResult. Unlike the delete and update handlers, it writes no log entry.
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
    public class ReadMediaPlanSpotsCommand : IRequest<BusinessActionResult<IEnumerable<Spot>>>
    {
        public int ApiClientId { get; }
        public int Id { get; }

        /// <summary>
        /// Both ints are copied into get-only properties, so the command cannot change after
        /// construction.
        /// </summary>
        public ReadMediaPlanSpotsCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"ReadMediaPlanSpotsCommand: {log}";
        }
    }

    public class ReadMediaPlanSpotsValidator : AbstractValidator<ReadMediaPlanSpotsCommand>
    {
        public ReadMediaPlanSpotsValidator()
        {
            // NotEmpty rejects only 0. For example, ApiClientId 5 with Id 0 fails on Id.
            RuleFor(x => x.ApiClientId)
                .NotEmpty();

            RuleFor(x => x.Id)
                .NotEmpty();
        }
    }

    public class ReadMediaPlanSpotsHandler : IRequestHandler<ReadMediaPlanSpotsCommand, BusinessActionResult<IEnumerable<Spot>>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;

        public ReadMediaPlanSpotsHandler(IMediaPlanIntegrationApi media_plan_integration_api)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<Spot>>> Handle(ReadMediaPlanSpotsCommand request, CancellationToken cancellation_token)
        {
            // The two trailing arguments are passed as null, so only the client and plan ids are
            // supplied to the call.
            return await _mediaPlanIntegrationApi.ReadMediaPlanSpotsAsync(request.ApiClientId, request.Id, null, null);
        }
    }
}
