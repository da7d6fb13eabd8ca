/*
 * Adds spots to an existing player media plan through MediatR. The command carries the API client
 * id, the plan id and the spots, and the validator states the rules for them. The handler hands
 * all three unchanged to the remote players integration API and returns its group update result as
 * is.
 */
using System.Collections.Generic;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediatR;
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    #region Command

    public class AddPlayerMediaPlanSpotsCommand : IRequest<BusinessActionResult<Domain.ApiModels.Common.GroupUpdateResult<Domain.ApiModels.Spot>>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        public List<Domain.ApiModels.Spot> Spots { get; }
        public AddPlayerMediaPlanSpotsCommand(int api_client_id, int id, List<Domain.ApiModels.Spot> spots)
        {
            ApiClientId = api_client_id;
            Id = id;
            Spots = spots;
        }

        /// <summary>
        /// Gives the type name followed by the JSON of all public properties, spots included, so a
        /// logged request shows its whole payload.
        /// </summary>
        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"AddPlayerMediaPlanSpotsCommand: {json}";
        }

    }

    #endregion

    #region Validator

    public class AddPlayerMediaPlanSpotsValidator : AbstractValidator<AddPlayerMediaPlanSpotsCommand>
    {
        public AddPlayerMediaPlanSpotsValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
            // A null list fails, but an empty list passes because only the elements are checked.
            // The placeholder is the zero-based position, so a null element at index 2 reports
            // "Spot 2 is required."
            RuleFor(x => x.Spots).NotNull().ForEach(x => { x.NotNull().WithMessage("Spot {CollectionIndex} is required."); });


        }
    }

    #endregion

    #region Handler

    public class AddPlayerMediaPlanSpotsHandler : IRequestHandler<AddPlayerMediaPlanSpotsCommand, BusinessActionResult<Domain.ApiModels.Common.GroupUpdateResult<Domain.ApiModels.Spot>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public AddPlayerMediaPlanSpotsHandler(IRemotePlayersIntegrationApi remote_players_integration_api, Microsoft.Extensions.Logging.ILogger<AddPlayerMediaPlanSpotsHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }

        public async System.Threading.Tasks.Task<BusinessActionResult<Domain.ApiModels.Common.GroupUpdateResult<Domain.ApiModels.Spot>>> Handle(
            AddPlayerMediaPlanSpotsCommand request,
            System.Threading.CancellationToken cancellation_token)
        {
             // No mapping or logging happens here. The API's result, including any failure it
             // reports, goes straight back to the caller.
             return await _remotePlayersIntegrationApi.AddMediaPlanSpotsAsync(request.ApiClientId, request.Id, request.Spots);
        }
    }

    #endregion
}
