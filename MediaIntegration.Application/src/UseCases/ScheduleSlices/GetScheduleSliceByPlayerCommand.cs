/*
 * Defines a MediatR request for one player's schedule slice on a given date, returned as
 * RemotePlayerBlockInfo entries. A validator checks the IDs, and the handler forwards the three
 * fields to IRemotePlayersIntegrationApi, adds no logic and returns the API's result unchanged.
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
        GetScheduleSliceByPlayerCommand : IRequest<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>>
    {
        public int ApiClientId { get; }
        public int PlayerId { get; }
        /// <summary>
        /// No rule covers Date, so default(DateTime) reaches the API as given.
        /// </summary>
        public DateTime Date { get; }

        public GetScheduleSliceByPlayerCommand(int api_client_id, int player_id, DateTime date)
        {
            ApiClientId = api_client_id;
            PlayerId = player_id;
            Date = date;
        }

        public override string ToString()
        {
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(GetScheduleSliceByPlayerCommand)}: {serializedObject}";
        }
    }

    public class GetScheduleSliceByPlayerValidator : AbstractValidator<GetScheduleSliceByPlayerCommand>
    {
        public GetScheduleSliceByPlayerValidator()
        {
            // Both IDs must be non-zero. Date is left unchecked, unlike the dates in the
            // play-history range request.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerId).NotEmpty();
        }
    }

    public class GetScheduleSliceByPlayerHandler : IRequestHandler<GetScheduleSliceByPlayerCommand,
        BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public GetScheduleSliceByPlayerHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<RemotePlayerBlockInfo>>> Handle(
            GetScheduleSliceByPlayerCommand request, CancellationToken cancellation_token)
        {
            // The cancellation token is not forwarded to the remote call.
            return await _remotePlayersIntegrationApi.GetScheduleSliceByPlayerAsync(request.ApiClientId, request.PlayerId,
                request.Date);
        }
    }
}
