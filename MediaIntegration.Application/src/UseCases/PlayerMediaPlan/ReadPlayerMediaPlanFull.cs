/*
 * Reads a full player media plan for an API client, with an optional time window. The command
 * carries the client id, the plan id and an optional start and end time. The validator requires
 * non-zero ids and, only when both times are given, an end strictly after the start. The handler
 * passes all four values to the remote players integration API and returns its result as is.
 */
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
    public class ReadPlayerMediaPlanFullCommand : IRequest<BusinessActionResult<PlayerMediaPlanFullInfo>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        /// <summary>
        /// Either time may be null, and a single given time is not checked by the validator at all.
        /// </summary>
        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }

        public ReadPlayerMediaPlanFullCommand(int api_client_id, int id, DateTime? start_time, DateTime? end_time)
        {
            ApiClientId = api_client_id;
            Id = id;
            StartTime = start_time;
            EndTime = end_time;
        }

        public override string ToString()
        {
            string obj_string = JsonConvert.SerializeObject(this);
            return $"{GetType().Name}: {obj_string}";
        }
    }

    public class ReadPlayerMediaPlanFullValidator : AbstractValidator<ReadPlayerMediaPlanFullCommand>
    {
        public ReadPlayerMediaPlanFullValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
            // Example: start 10:00 with end 10:00 fails, because GreaterThan is strict. Start
            // 10:00 with end null skips the rule entirely.
            When(x => x.StartTime.HasValue && x.EndTime.HasValue, () =>
            {
                RuleFor(x => x.EndTime).GreaterThan(x => x.StartTime);
            });
        }
    }

    public class ReadPlayerMediaPlanFullHandler : IRequestHandler<ReadPlayerMediaPlanFullCommand, BusinessActionResult<PlayerMediaPlanFullInfo>>
    {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public ReadPlayerMediaPlanFullHandler(IRemotePlayersIntegrationApi remote_players_integration_api)
        {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async Task<BusinessActionResult<PlayerMediaPlanFullInfo>> Handle(ReadPlayerMediaPlanFullCommand request, CancellationToken cancellation_token)
        {
            // The token is not forwarded, and null times go through to the API unchanged.
            return await _remotePlayersIntegrationApi.ReadPlayerMediaPlanFullAsync(request.ApiClientId, request.Id, request.StartTime, request.EndTime);
        }
    }
}
