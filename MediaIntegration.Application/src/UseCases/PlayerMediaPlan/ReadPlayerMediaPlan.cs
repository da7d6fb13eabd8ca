/*
 * Reads one media plan for an API client and returns it in the player-facing PlayerMediaPlanInfo
 * shape. The handler fetches a Domain.ApiModels.MediaPlanInfo result from the player media plan
 * integration API. It then converts that result with the injected AutoMapper mapper through
 * MapResult. The validator requires non-zero client and plan ids.
 */
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class ReadPlayerMediaPlanCommand : IRequest<BusinessActionResult<PlayerMediaPlanInfo>>
    {
        public int ApiClientId { get; }
        public int Id { get; }

        public ReadPlayerMediaPlanCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }

        public override string ToString()
        {
            // Gives the runtime type name followed by the JSON of the public properties, e.g.
            // ReadPlayerMediaPlanCommand: {"ApiClientId":3,"Id":5}.
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }

    public class ReadPlayerMediaPlanValidator : FluentValidation.AbstractValidator<ReadPlayerMediaPlanCommand>
    {
        public ReadPlayerMediaPlanValidator()
        {
            // For int properties NotEmpty rejects only the default value 0.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
        }
    }

    public class ReadPlayerMediaPlanHandler : IRequestHandler<ReadPlayerMediaPlanCommand, BusinessActionResult<PlayerMediaPlanInfo>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly IMapper _mapper;

        public ReadPlayerMediaPlanHandler(
            IPlayerMediaPlanIntegrationApi player_media_plan_integration_api,
            IMapper mapper)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _mapper = mapper;
        }

        public async Task<BusinessActionResult<PlayerMediaPlanInfo>> Handle(ReadPlayerMediaPlanCommand request, CancellationToken cancellation_token)
        {
            // The cancellation token is not forwarded to the API call.
            var mediaPlanResult = await _playerMediaPlanIntegrationApi.ReadMediaPlanAsync(request.ApiClientId, request.Id);
            // The source type is written fully qualified as Domain.ApiModels.MediaPlanInfo.
            // MapResult receives the mapper to convert it into the player-facing
            // PlayerMediaPlanInfo.
            return mediaPlanResult.MapResult<Domain.ApiModels.MediaPlanInfo, PlayerMediaPlanInfo>(_mapper);
        }
    }
}
