/*
 * Creates a player media plan from a PlayerMediaPlanInfo and an optional interval. The validator
 * ties the interval and the status together both ways: an interval requires a non-default status,
 * and a Reserved status requires an interval. The handler logs the request and asks the player
 * media plan integration API to create the plan. It then maps the MediaPlanInfo result into a
 * PlayerMediaPlanInfo result with AutoMapper.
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

    public class CreatePlayerMediaPlanCommand : IRequest<BusinessActionResult<PlayerMediaPlanInfo>>
    {
        public int ApiClientId { get; }
        /// <summary>
        /// The plan as the caller supplied it; the handler passes it to the API without changing
        /// it.
        /// </summary>
        public PlayerMediaPlanInfo PlayerMediaPlan { get; }
        public int? Interval { get; }
        public CreatePlayerMediaPlanCommand(int api_client_id, PlayerMediaPlanInfo media_plan, int? interval)
        {
            ApiClientId = api_client_id;
            PlayerMediaPlan = media_plan;
            Interval = interval;
        }
        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"CreatePlayerMediaPlanCommand: {json}";
        }
    }

    #endregion

    #region Validator

    public class CreatePlayerMediaPlanValidator : AbstractValidator<CreatePlayerMediaPlanCommand>
    {
        public CreatePlayerMediaPlanValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.PlayerMediaPlan).NotNull();

            // Sending an interval means the plan must name a status. NotEmpty on the enum rejects
            // its default value, so a plan left at that default with an interval of 24 fails.
            When(x => x.Interval != null, () =>
            {
                RuleFor(x => x.PlayerMediaPlan.Status).NotEmpty();
            });

            // The null-conditional read makes a null plan skip this block rather than throw. That
            // case already fails the NotNull rule above.
            When(x => x.PlayerMediaPlan?.Status == MediaPlanStatus.Reserved, () =>
            {
                // Status Reserved needs an Interval, and NotEmpty also rejects 0. Unlike the status
                // change command, no upper bound is checked here.
                RuleFor(x => x.Interval).NotEmpty();
            });

        }
    }

    #endregion

    #region Handler

    public class CreatePlayerMediaPlanHandler : IRequestHandler<CreatePlayerMediaPlanCommand, BusinessActionResult<PlayerMediaPlanInfo>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IMapper _mapper;

        public CreatePlayerMediaPlanHandler(
            IPlayerMediaPlanIntegrationApi player_media_plan_integration_api,
            Microsoft.Extensions.Logging.ILogger<CreatePlayerMediaPlanHandler> logger,
            IMapper mapper)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _logger = logger;
            _mapper = mapper;
        }

        public async System.Threading.Tasks.Task<BusinessActionResult<PlayerMediaPlanInfo>> Handle(
           CreatePlayerMediaPlanCommand request,
           System.Threading.CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.ClmMediaPlanCreateUpdate, "Executing create player media plan {request}", request);


            // result
            return (await _playerMediaPlanIntegrationApi.CreateMediaPlanAsync(request.ApiClientId, request.PlayerMediaPlan, request.Interval))
                         .MapResult<MediaPlanInfo, PlayerMediaPlanInfo>(_mapper);
        }
    }

    #endregion
}
