/*
 * Changes the status of an existing player media plan. The validator requires nonzero ids and a
 * declared status value, and it checks the interval only for Reserved. The handler logs the
 * request and asks the player media plan integration API to make the change. It then turns the
 * MediaPlanInfo result the API reports into a PlayerMediaPlanInfo result, using AutoMapper, before
 * returning it.
 */
using System;
using AutoMapper;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using MediatR;
// ReSharper disable once CheckNamespace

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    #region Command

    /// <summary>
    /// Sets a new status on an existing player media plan. Interval only matters when the status is
    /// Reserved.
    /// </summary>
    public class ChangePlayerMediaPlanStatusCommand : IRequest<BusinessActionResult<PlayerMediaPlanInfo>>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        public int? Interval { get; }
        public MediaPlanStatus MediaPlanStatus { get; }
        public ChangePlayerMediaPlanStatusCommand(int api_client_id, int id, MediaPlanStatus status, int? interval)
        {
            ApiClientId = api_client_id;
            Id = id;
            Interval = interval;
            MediaPlanStatus = status;
        }
        /// <summary>
        /// Prefixes the JSON of the public properties with the type name, giving a readable form of
        /// the whole request, status and interval included.
        /// </summary>
        public override string ToString()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            return $"ChangePlayerMediaPlanStatusCommand: {json}";
        }

    }

    #endregion

    #region Validator

    public class ChangePlayerMediaPlanStatusValidator : AbstractValidator<ChangePlayerMediaPlanStatusCommand>
    {
        public ChangePlayerMediaPlanStatusValidator()
        {
            // NotEmpty on an int rejects only 0, so negative ids pass this check.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
            // IsInEnum rejects numbers cast to MediaPlanStatus that match no declared member, such
            // as a status taken from an unchecked integer.
            RuleFor(x => x.MediaPlanStatus).IsInEnum();

            // With status Reserved, Interval must be set and within 1 to 72 inclusive, so a null fails.
            // With any other status Interval is not checked and is passed on as given.
            When(x => x.MediaPlanStatus == MediaPlanStatus.Reserved, () =>
            {
                RuleFor(x => x.Interval).NotNull().InclusiveBetween(1, IntegrationApiConfig.MAX_RESERVE_INTERVAL_LIMIT);
            });
        }
    }

    #endregion

    #region Handler

    public class ChangePlayerMediaPlanStatusHandler : IRequestHandler<ChangePlayerMediaPlanStatusCommand, BusinessActionResult<PlayerMediaPlanInfo>>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IMapper _mapper;

        public ChangePlayerMediaPlanStatusHandler(
            IPlayerMediaPlanIntegrationApi player_media_plan_integration_api,
            Microsoft.Extensions.Logging.ILogger<ChangePlayerMediaPlanStatusHandler> logger,
            IMapper mapper)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _logger = logger;
            _mapper = mapper;
        }

        public async System.Threading.Tasks.Task<BusinessActionResult<PlayerMediaPlanInfo>> Handle(
           ChangePlayerMediaPlanStatusCommand request,
           System.Threading.CancellationToken cancellation_token)
        {
            // The request is logged before the API call, so the attempt is recorded even when the
            // call throws.
            _logger.ApiLog(LoggingEvents.ClmMediaPlanChangeStatus, "Executing change player media plan status: {request}", request);

            // result
            return (await _playerMediaPlanIntegrationApi.ChangeMediaPlanStatusAsync(request.ApiClientId, request.Id, request.MediaPlanStatus, request.Interval))
                         .MapResult<MediaPlanInfo, PlayerMediaPlanInfo>(_mapper);
        }
    }

    #endregion
}
