/*
 * Updates a player media plan for an API client and returns the API's result in the player-facing
 * shape. The validator requires a non-zero client id, a plan object and a non-zero plan Id inside
 * it. The handler logs the request under the UpdatePlayerMediaPlan event and sends the plan to the
 * player media plan integration API. It then converts the returned Domain.ApiModels.MediaPlanInfo
 * into PlayerMediaPlanInfo with the injected mapper via MapResult.
 */
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdatePlayerMediaPlanCommand : IRequest<BusinessActionResult<PlayerMediaPlanInfo>>
    {
        public int ApiClientId { get; }
        /// <summary>
        /// The type is fully qualified because, inside this namespace, the simple name
        /// PlayerMediaPlan resolves to the namespace
        /// MediaIntegration.Application.UseCases.PlayerMediaPlan rather than to the type.
        /// </summary>
        public Domain.ApiModels.RemotePlayers.PlayerMediaPlan PlayerMediaPlan { get; }

        public UpdatePlayerMediaPlanCommand(int api_client_id, Domain.ApiModels.RemotePlayers.PlayerMediaPlan media_plan)
        {
            ApiClientId = api_client_id;
            PlayerMediaPlan = media_plan;
        }

        public override string ToString()
        {
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }

    public class UpdatePlayerMediaPlanValidator : AbstractValidator<UpdatePlayerMediaPlanCommand>
    {
        public UpdatePlayerMediaPlanValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // ChildRules applies the nested rule to the plan object itself, so a plan with Id 0
            // fails.
            RuleFor(x => x.PlayerMediaPlan).NotNull().ChildRules(x =>
            {
                x.RuleFor(i => i.Id).NotEmpty();
            });
        }
    }

    public class UpdatePlayerMediaPlanHandler : IRequestHandler<UpdatePlayerMediaPlanCommand, BusinessActionResult<PlayerMediaPlanInfo>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly ILogger<UpdatePlayerMediaPlanHandler> _logger;
        private readonly IMapper _mapper;

        public UpdatePlayerMediaPlanHandler(
            IPlayerMediaPlanIntegrationApi player_media_plan_integration_api,
            ILogger<UpdatePlayerMediaPlanHandler> logger,
            IMapper mapper)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _logger = logger;
            _mapper = mapper;
        }

        public async Task<BusinessActionResult<PlayerMediaPlanInfo>> Handle(UpdatePlayerMediaPlanCommand request, CancellationToken cancellation_token)
        {
            // The command is logged as the structured {request} argument before the API call, so
            // the attempt is already logged if the call then throws.
            _logger.ApiLog(LoggingEvents.UpdatePlayerMediaPlan, "Executing update player media plan: {request}", request);
            var mediaPlanResult = await _playerMediaPlanIntegrationApi.UpdateMediaPlanAsync(request.ApiClientId, request.PlayerMediaPlan);
            // The cancellation token is never passed to the API, and the mapper converts the
            // domain result into PlayerMediaPlanInfo.
            return mediaPlanResult.MapResult<Domain.ApiModels.MediaPlanInfo, PlayerMediaPlanInfo>(_mapper);
        }
    }
}
