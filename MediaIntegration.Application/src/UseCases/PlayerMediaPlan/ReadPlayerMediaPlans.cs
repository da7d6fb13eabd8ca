/*
 * Lists the media plans of an API client in the player-facing shape. The command carries only the
 * client id, which the validator requires to be non-zero. The handler fetches a sequence of
 * Domain.ApiModels.MediaPlanInfo from the player media plan integration API. It converts that
 * sequence to PlayerMediaPlanInfo with the injected mapper through MapResult.
 */
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class ReadPlayerMediaPlansCommand : IRequest<BusinessActionResult<IEnumerable<PlayerMediaPlanInfo>>>
    {
        public int ApiClientId { get; }

        public ReadPlayerMediaPlansCommand(int api_client_id)
        {
            ApiClientId = api_client_id;
        }

        public override string ToString()
        {
            // Example output: ReadPlayerMediaPlansCommand: {"ApiClientId":3}.
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }

    public class ReadPlayerMediaPlansValidator : AbstractValidator<ReadPlayerMediaPlansCommand>
    {
        public ReadPlayerMediaPlansValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
        }
    }

    public class ReadPlayerMediaPlansHandler : IRequestHandler<ReadPlayerMediaPlansCommand, BusinessActionResult<IEnumerable<PlayerMediaPlanInfo>>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly IMapper _mapper;

        public ReadPlayerMediaPlansHandler(
            IPlayerMediaPlanIntegrationApi player_media_plan_integration_api,
            IMapper mapper)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _mapper = mapper;
        }
        public async Task<BusinessActionResult<IEnumerable<PlayerMediaPlanInfo>>> Handle(ReadPlayerMediaPlansCommand request, CancellationToken cancellation_token)
        {
            // The parentheses make MapResult apply to the awaited result rather than to the task.
            // Its type arguments map IEnumerable to IEnumerable, and the cancellation token is not
            // forwarded.
            return (await _playerMediaPlanIntegrationApi.ReadMediaPlansAsync(request.ApiClientId))
                .MapResult<IEnumerable<Domain.ApiModels.MediaPlanInfo>, IEnumerable<PlayerMediaPlanInfo>>(_mapper);
        }
    }
}
