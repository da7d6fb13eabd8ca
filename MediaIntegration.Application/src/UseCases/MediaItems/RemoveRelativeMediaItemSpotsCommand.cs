/*
 * Removes spots tied to media items through the remote players integration API. The command
 * carries a client id, PhId, a list of ids and an optional start time. The validator checks only
 * the two ints. The handler writes an API log entry and then forwards all four values, returning
 * the group update result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class RemoveRelativeMediaItemSpotsCommand : IRequest<BusinessActionResult<GroupUpdateResult<int>>> {
        public int ApiClientId { get; }
        public int PhId { get; }
        /// <summary>
        /// Filled from the media_plan_ids constructor argument. The list reference is stored as
        /// given and no rule covers it, so null or empty lists reach the API unchanged.
        /// </summary>
        public List<int> MediaPanIds { get; }
        /// <summary>
        /// Optional; a null start time is passed on to the API as null.
        /// </summary>
        public DateTime? StartTime { get; }

        public RemoveRelativeMediaItemSpotsCommand(int api_client_id, int ph_id, List<int> media_plan_ids,
            DateTime? start_time) {
            ApiClientId = api_client_id;
            PhId = ph_id;
            MediaPanIds = media_plan_ids;
            StartTime = start_time;
        }

        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(RemoveRelativeMediaItemSpotsCommand)}: {json}";
        }
    }

    public class RemoveRelativeMediaItemSpotsValidator : AbstractValidator<RemoveRelativeMediaItemSpotsCommand> {
        public RemoveRelativeMediaItemSpotsValidator() {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // A zero ApiClientId or PhId fails. MediaPanIds and StartTime are not validated at
            // all.
            RuleFor(x => x.PhId).NotEmpty();
        }
    }

    public class RemoveRelativeMediaItemSpotsHandler
        : IRequestHandler<RemoveRelativeMediaItemSpotsCommand, BusinessActionResult<GroupUpdateResult<int>>> {
        private readonly ILogger<RemoveRelativeMediaItemSpotsHandler> _logger;
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public RemoveRelativeMediaItemSpotsHandler(IRemotePlayersIntegrationApi remote_players_integration_api,
            ILogger<RemoveRelativeMediaItemSpotsHandler> logger) {
            _remotePlayersIntegrationApi = remote_players_integration_api;
            _logger = logger;
        }


        public async System.Threading.Tasks.Task<BusinessActionResult<GroupUpdateResult<int>>> Handle(
            RemoveRelativeMediaItemSpotsCommand request, System.Threading.CancellationToken cancellation_token) {
            // The entry is written before the API call, so the request is recorded even when the
            // call then fails or throws.
            _logger.ApiLog(LoggingEvents.RemoveRelativeMediaItemSpots,
                "Executing remove relative media item spots {request}", request);

            // Returns the GroupUpdateResult<int> from the API without checking it, so partial
            // outcomes are reported in that result.
            return await _remotePlayersIntegrationApi.RemoveRelativeMediaItemSpotsAsync(request.ApiClientId, request.PhId,
                request.MediaPanIds, request.StartTime);
        }
    }
}
