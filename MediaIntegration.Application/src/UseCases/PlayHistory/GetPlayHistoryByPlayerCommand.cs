/*
 * Defines a MediatR request for one player's play history over a date range, its FluentValidation
 * rules, and a handler that passes the four fields unchanged to IRemotePlayersIntegrationApi. The
 * handler does no checking of its own and returns the API's result as is.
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

namespace MediaIntegration.Application.UseCases.PlayHistory
{
    public class GetPlayHistoryByPlayerCommand : IRequest<BusinessActionResult<IEnumerable<PlayerPlayHistoryItem>>>
    {
        public int ApiClientId { get; }
        public int PlayerId { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }

        public GetPlayHistoryByPlayerCommand(int api_client_id, int player_id, DateTime start_date, DateTime end_date)
        {
            ApiClientId = api_client_id;
            PlayerId = player_id;
            StartDate = start_date;
            EndDate = end_date;
        }

        /// <summary>
        /// Serializes the whole command with Json.NET, giving text of the form
        /// GetPlayHistoryByPlayerCommand: {"ApiClientId":1,"PlayerId":2,...}.
        /// </summary>
        public override string ToString()
        {
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(GetPlayHistoryByPlayerCommand)}: {serializedObject}";
        }
    }

    public class GetPlayHistoryByPlayerCommandValidator : AbstractValidator<GetPlayHistoryByPlayerCommand>
    {
        public GetPlayHistoryByPlayerCommandValidator()
        {
            // NotEmpty on an int fails only for 0, so negative IDs pass.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerId).NotEmpty();
            // NotEmpty on a DateTime rejects only default(DateTime), which is DateTime.MinValue.
            RuleFor(x => x.StartDate).NotEmpty();
            // An EndDate equal to StartDate passes, so a zero-length range is accepted; an end one
            // hour before the start fails.
            RuleFor(x => x.EndDate).NotEmpty().GreaterThanOrEqualTo(x => x.StartDate);
        }
    }

    public class GetPlayHistoryByPlayerCommandHandler : IRequestHandler<GetPlayHistoryByPlayerCommand,
        BusinessActionResult<IEnumerable<PlayerPlayHistoryItem>>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public GetPlayHistoryByPlayerCommandHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async
            Task<BusinessActionResult<IEnumerable<PlayerPlayHistoryItem>>> Handle(
                GetPlayHistoryByPlayerCommand request, CancellationToken cancellation_token)
        {
            // cancellation_token is not passed on, so cancelling the request does not reach the
            // remote call.
            return await _remotePlayersIntegrationApi.GetPlayHistoryByPlayerAsync(request.ApiClientId,
                request.PlayerId,
                request.StartDate, request.EndDate);
        }
    }
}
