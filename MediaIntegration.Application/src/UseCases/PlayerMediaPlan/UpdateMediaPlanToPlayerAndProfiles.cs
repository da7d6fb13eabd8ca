/*
 * Updates which player and profiles a media plan is linked to for an API client. The command
 * carries the client id, the body object and a separate plan id, RequestRouteMediaplanId. The
 * validator requires non-zero ids and a body, and rejects a body whose own MediaPlanId is set but
 * differs from that id. The handler then writes RequestRouteMediaplanId into the body, sends it to
 * the remote players integration API and returns the API's result.
 */
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class UpdateMediaPlanToPlayerAndProfilesCommand : IRequest<BusinessActionResult<MediaPlanToPlayerAndProfiles>>
    {
        public int ApiClientId { get; }
        public MediaPlanToPlayerAndProfiles MediaPlanToPlayerAndProfiles { get; }
        public int RequestRouteMediaplanId { get; }

        public UpdateMediaPlanToPlayerAndProfilesCommand(int api_client_id, MediaPlanToPlayerAndProfiles media_plan_to_player_and_profiles, int request_route_mediaplan_id)
        {
            ApiClientId = api_client_id;
            MediaPlanToPlayerAndProfiles = media_plan_to_player_and_profiles;
            RequestRouteMediaplanId = request_route_mediaplan_id;
        }

        public override string ToString()
        {
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }

    public class UpdateMediaPlanToPlayerAndProfilesValidator : AbstractValidator<UpdateMediaPlanToPlayerAndProfilesCommand>
    {
        public UpdateMediaPlanToPlayerAndProfilesValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.RequestRouteMediaplanId).NotEmpty();
            RuleFor(x => x.MediaPlanToPlayerAndProfiles).NotNull();
            // A MediaPlanId of 0 in the body counts as unset and skips the equality check. With
            // RequestRouteMediaplanId 7, a body id of 0 or 7 passes and a body id of 9 fails. The
            // null test keeps this condition from dereferencing a missing body.
            When(x => x.MediaPlanToPlayerAndProfiles != null && x.MediaPlanToPlayerAndProfiles.MediaPlanId != 0, () =>
                {
                    RuleFor(x => x.MediaPlanToPlayerAndProfiles.MediaPlanId).Equal(x => x.RequestRouteMediaplanId);
                });
        }
    }

    public class UpdateMediaPlanToPlayerAndProfilesHandler : IRequestHandler<UpdateMediaPlanToPlayerAndProfilesCommand, BusinessActionResult<MediaPlanToPlayerAndProfiles>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;
        private readonly ILogger<UpdateMediaPlanToPlayerAndProfilesHandler> _logger;

        public UpdateMediaPlanToPlayerAndProfilesHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<UpdateMediaPlanToPlayerAndProfilesHandler> logger)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaPlanToPlayerAndProfiles>> Handle(UpdateMediaPlanToPlayerAndProfilesCommand request, CancellationToken cancellation_token)
        {
            // Overwrites the body's id with RequestRouteMediaplanId, so a body sent with 0 reaches
            // the API as 7 when that id is 7. This mutates the object held by the command, and a
            // null body throws here.
            request.MediaPlanToPlayerAndProfiles.MediaPlanId = request.RequestRouteMediaplanId;
            // The cancellation token is not forwarded to the API call.
            return await _remotePlayersIntegrationApi.UpdateMediaPlanToPlayerAndProfilesAsync(request.ApiClientId, request.MediaPlanToPlayerAndProfiles);
        }
    }
}
