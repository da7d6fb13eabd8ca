/*
 * Defines a MediatR request for a schedule slice by player profile, schedule and date, with a
 * validator and a handler that forwards all four values to IRemotePlayersIntegrationApi. Apart
 * from keying on a profile and a schedule instead of a player, it mirrors the by-player slice
 * request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.ScheduleSlices
{
    public class
        GetScheduleSliceByPlayerProfileCommand : IRequest<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>>
    {
        public int ApiClientId { get; }
        public int PlayerProfileId { get; }
        /// <summary>
        /// The validator has no rule for ScheduleId, so 0 is accepted and passed on.
        /// </summary>
        public int ScheduleId { get; }

        public DateTime Date { get; }

        public GetScheduleSliceByPlayerProfileCommand(int api_client_id, int player_profile_id, int schedule_id,
            DateTime date)
        {
            ApiClientId = api_client_id;
            PlayerProfileId = player_profile_id;
            ScheduleId = schedule_id;
            Date = date;
        }

        public override string ToString()
        {
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(GetScheduleSliceByPlayerProfileCommand)}: {serializedObject}";
        }
    }

    public class GetScheduleSliceByPlayerProfileValidator : AbstractValidator<GetScheduleSliceByPlayerProfileCommand>
    {
        public GetScheduleSliceByPlayerProfileValidator()
        {
            // Only ApiClientId and PlayerProfileId must be non-zero; ScheduleId and Date go
            // unchecked.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerProfileId).NotEmpty();
        }
    }

    public class GetScheduleSliceByPlayerProfileHandler : IRequestHandler<GetScheduleSliceByPlayerProfileCommand,
        BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public GetScheduleSliceByPlayerProfileHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>> Handle(
            GetScheduleSliceByPlayerProfileCommand request, CancellationToken cancellation_token)
        {
            // Arguments go in the order client, profile, schedule, date. Swapping the two int IDs
            // would still compile but would ask for a different slice.
            return await _remotePlayersIntegrationApi.GetScheduleSliceByPlayerProfileAsync(request.ApiClientId,
                request.PlayerProfileId,
                request.ScheduleId, request.Date);
        }
    }
}
