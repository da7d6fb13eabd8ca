/*
 * Deletes a player media plan by id for a given API client. The validator only requires both ids
 * to be nonzero. The handler logs the request, calls the delete on the player media plan
 * integration API, and returns the result, which carries no payload.
 */
using System;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Utils;
using MediaIntegration.Domain.Enums;
using MediatR;
using Newtonsoft.Json;
// ReSharper disable once CheckNamespace

namespace MediaIntegration.Application.UseCases.PlayerMediaPlan
{
    #region Command

    public class DeletePlayerMediaPlanCommand : IRequest<BusinessActionResult>
    {
        public int ApiClientId { get; }
        public int Id { get; }
        /// <summary>
        /// The validator below requires both values to be nonzero; the constructor itself accepts
        /// any value.
        /// </summary>
        public DeletePlayerMediaPlanCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }
        public override string ToString()
        {
            var json = JsonConvert.SerializeObject(this);
            return $"DeletePlayerMediaPlanCommand: {json}";
        }

    }

    #endregion

    #region Validator

    public class DeletePlayerMediaPlanValidator : AbstractValidator<DeletePlayerMediaPlanCommand>
    {
        public DeletePlayerMediaPlanValidator()
        {
            // NotEmpty on an int rejects 0 alone, so a negative id still reaches the API.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
        }
    }  

    #endregion

    #region Handler

    public class DeletePlayerMediaPlanHandler : IRequestHandler<DeletePlayerMediaPlanCommand, BusinessActionResult>
    {
        private readonly IPlayerMediaPlanIntegrationApi _playerMediaPlanIntegrationApi;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public DeletePlayerMediaPlanHandler(
            IPlayerMediaPlanIntegrationApi player_media_plan_integration_api, 
            Microsoft.Extensions.Logging.ILogger<DeletePlayerMediaPlanHandler> logger)
        {
            _playerMediaPlanIntegrationApi = player_media_plan_integration_api;
            _logger = logger;
        }

        public async System.Threading.Tasks.Task<BusinessActionResult> Handle(
            DeletePlayerMediaPlanCommand request,
            System.Threading.CancellationToken cancellation_token)
        {
            // Logged before the delete runs, so the request is recorded even if the call throws.
            _logger.ApiLog(LoggingEvents.ClmMediaPlanDelete,"Executing delete media plan: {request}", request);

            // delete media plan
            var delete_media_plan_result = await _playerMediaPlanIntegrationApi.DeleteMediaPlanAsync(request.ApiClientId, request.Id);

            // Whether the deletion succeeded or failed is reported only through this result; the
            // handler neither checks nor alters it.
            return delete_media_plan_result;
        }
    }

    #endregion
}
