/*
 * Sends a batch of spot changes for one media plan. The command carries the client id, the plan id
 * and a list of Spot. UpdateMediaPlanSpotsValidator checks the ids and applies UpdateSpotValidator
 * to each list element. The handler passes the list to
 * IMediaPlanIntegrationApi.UpdateMediaPlanSpotsAsync and returns its GroupUpdateResult of Spot.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaPlans
{
    public class UpdateMediaPlanSpotsCommand : IRequest<BusinessActionResult<GroupUpdateResult<Spot>>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        public List<Spot> Spots { get; }

        /// <summary>
        /// The list is stored by reference, so changes the caller makes to it after construction
        /// are visible through Spots.
        /// </summary>
        public UpdateMediaPlanSpotsCommand(int api_client_id, int id, List<Spot> spots)
        {
            ApiClientId = api_client_id;
            Id = id;
            Spots = spots;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"UpdateMediaPlanSpotsCommand: {log}";
        }
    }

    public class UpdateSpotValidator : AbstractValidator<Spot>
    {
        public UpdateSpotValidator()
        {
            // Each spot needs a non-empty MediaItemId and BlockId.
            RuleFor(x => x.MediaItemId).NotEmpty();
            RuleFor(x => x.BlockId).NotEmpty();
            // A SortPosition of 0 is accepted and -1 is rejected.
            RuleFor(x => x.SortPosition).GreaterThanOrEqualTo(0);
        }
    }

    public class UpdateMediaPlanSpotsValidator : AbstractValidator<UpdateMediaPlanSpotsCommand>
    {
        public UpdateMediaPlanSpotsValidator()
        {
            RuleFor(x => x.ApiClientId)
                .NotEmpty();

            RuleFor(x => x.Id)
                .NotEmpty();

            // Each element is checked in turn. A null element yields a message such as "Spot 2 is
            // required." for the third item, because CollectionIndex counts from 0. Non-null
            // elements go through UpdateSpotValidator. The list itself has no NotNull rule, and an
            // empty list produces no element errors.
            RuleForEach(x => x.Spots)
                .NotNull()
                .WithMessage("Spot {CollectionIndex} is required.")
                .SetValidator(new UpdateSpotValidator());
        }
    }

    public class UpdateMediaPlanSpotsHandler : IRequestHandler<UpdateMediaPlanSpotsCommand, BusinessActionResult<GroupUpdateResult<Spot>>>
    {
        private readonly IMediaPlanIntegrationApi _mediaPlanIntegrationApi;
        private readonly ILogger<UpdateMediaPlanSpotsHandler> _logger;

        public UpdateMediaPlanSpotsHandler(IMediaPlanIntegrationApi media_plan_integration_api, ILogger<UpdateMediaPlanSpotsHandler> logger)
        {
            _mediaPlanIntegrationApi = media_plan_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<GroupUpdateResult<Spot>>> Handle(UpdateMediaPlanSpotsCommand request, CancellationToken cancellation_token)
        {
            // The two trailing arguments are null, so only the client id, the plan id and the spot
            // list are supplied.
            return await _mediaPlanIntegrationApi.UpdateMediaPlanSpotsAsync(request.ApiClientId, request.Id, request.Spots, null, null);
        }
    }
}
