/*
 * Creates a player media plan from a PlayerMediaPlanFullInfo, whose MediaPlan member carries the
 * status, plus an optional interval. The validator applies the same pairing of interval and status
 * as the plain create command. It differs by reading the status through the nested MediaPlan and
 * guarding each level against null. The handler calls the remote players integration API and logs
 * both the request and the JSON of the result. It returns that result without any mapping.
 */
using System;
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using MediatR;
using Newtonsoft.Json;
// ReSharper disable once CheckNamespace

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    #region Command

    public class CreatePlayerMediaPlanFullCommand : IRequest<BusinessActionResult<PlayerMediaPlanFullResult>>
    {
        public int ApiClientId { get; }
        /// <summary>
        /// Wraps the plan; its MediaPlan member holds the Status that the validator reads.
        /// </summary>
        public PlayerMediaPlanFullInfo PlayerMediaPlanFull { get; }
        public int? Interval { get; }
        public CreatePlayerMediaPlanFullCommand(int api_client_id, PlayerMediaPlanFullInfo media_plan, int? interval)
        {
            ApiClientId = api_client_id;
            PlayerMediaPlanFull = media_plan;
            Interval = interval;
        }
        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"CreatePlayerMediaPlanFullCommand: {json}";
        }
    }

    #endregion

    #region Validator

    public class CreatePlayerMediaPlanFullValidator : AbstractValidator<CreatePlayerMediaPlanFullCommand>
    {
        public CreatePlayerMediaPlanFullValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerMediaPlanFull).NotNull();

            When(x => x.Interval != null, () =>
            {
                // A null plan fails the NotNull rule above and a null MediaPlan fails here, so
                // Status is read only when both are there.
                RuleFor(x => x.PlayerMediaPlanFull.MediaPlan).NotNull().When(x => x.PlayerMediaPlanFull != null);
                RuleFor(x => x.PlayerMediaPlanFull.MediaPlan.Status).NotEmpty().When(x => x.PlayerMediaPlanFull?.MediaPlan != null);
            });

            // The two null-conditional steps make a missing plan or a missing MediaPlan skip this
            // check. For example, a Reserved plan fails with Interval null or 0 and passes with
            // Interval 12.
            When(x => x.PlayerMediaPlanFull?.MediaPlan?.Status == MediaPlanStatus.Reserved, () =>
            {
                RuleFor(x => x.Interval).NotEmpty();
            });       
        }
    }

    #endregion

    #region Handler

    public class CreatePlayerMediaPlanFullHandler : IRequestHandler<CreatePlayerMediaPlanFullCommand, BusinessActionResult<PlayerMediaPlanFullResult>>
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public CreatePlayerMediaPlanFullHandler(
            IRemotePlayersIntegrationApi remote_players_integration_api,
            Microsoft.Extensions.Logging.ILogger<CreatePlayerMediaPlanFullHandler> logger)
        {
            _logger = logger;
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async System.Threading.Tasks.Task<BusinessActionResult<PlayerMediaPlanFullResult>> Handle(
           CreatePlayerMediaPlanFullCommand request,
           System.Threading.CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.ClmMediaPlanCreateUpdate, "Executing create player media plan full: \r\n {request}", request);

            // Unlike the plain create handler, this one uses the remote players API and gets a
            // PlayerMediaPlanFullResult back directly, so no mapper is involved.
            var result = await _remotePlayersIntegrationApi.CreatePlayerMediaPlanFullAsync(request.ApiClientId, request.PlayerMediaPlanFull, request.Interval);

            // The result is serialized here with Newtonsoft so the log holds its full content,
            // whether it reports success or failure.
            _logger.ApiLog(LoggingEvents.ClmMediaPlanCreateUpdate, "Executed create player media plan full (result): \r\n {result}", JsonConvert.SerializeObject(result));

            return result;
        }
    }

    #endregion
}
