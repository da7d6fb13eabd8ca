/*
 * Reads the link between one media plan and its player and profiles for an API client, through a
 * MediatR command that the handler forwards unchanged to the remote players integration API. The
 * command carries the client id and the plan id, and the validator requires both to be non-zero.
 * The handler returns the API's business result without any mapping.
 */
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    public class ReadMediaPlanToPlayerAndProfilesCommand : IRequest<BusinessActionResult<MediaPlanToPlayerAndProfiles>>
    {
        public int ApiClientId { get; }
        public int Id { get; }

        public ReadMediaPlanToPlayerAndProfilesCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }

        public override string ToString()
        {
            // Serializes the public properties, so a command with client 3 and id 5 prints as
            // ReadMediaPlanToPlayerAndProfilesCommand: {"ApiClientId":3,"Id":5}.
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }

    public class ReadMediaPlanToPlayerAndProfilesValidator : AbstractValidator<ReadMediaPlanToPlayerAndProfilesCommand>
    {
        public ReadMediaPlanToPlayerAndProfilesValidator()
        {
            // For an int, NotEmpty fails only for the default 0, so negative ids still pass.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
        }
    }

    public class ReadMediaPlanToPlayerAndProfilesHandler : IRequestHandler<ReadMediaPlanToPlayerAndProfilesCommand, BusinessActionResult<MediaPlanToPlayerAndProfiles>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public ReadMediaPlanToPlayerAndProfilesHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<MediaPlanToPlayerAndProfiles>> Handle(ReadMediaPlanToPlayerAndProfilesCommand request, CancellationToken cancellation_token)
        {
            // The cancellation token is not passed on, so cancelling the request does not stop
            // this call.
            return await _remotePlayersIntegrationApi.ReadMediaPlanToPlayerAndProfilesAsync(request.ApiClientId, request.Id);
        }
    }
}
