/*
 * Builds a MediatR request for per-item statistics, validates it with FluentValidation, and
 * forwards it to the remote players integration API. The validator requires a non-zero client id
 * and a non-empty id collection. The handler does no checks of its own and returns the API's
 * business result as is.
 */
using System.Collections.Generic;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class GetMediaItemsMpStatCommand : IRequest<BusinessActionResult<IEnumerable<MediaItemMpStat>>> {
        public int ApiClientId { get; }
        public IEnumerable<int> MediaItemIds { get; }

        public GetMediaItemsMpStatCommand(int api_client_id, IEnumerable<int> media_item_ids) {
            ApiClientId = api_client_id;
            MediaItemIds = media_item_ids;
        }

        /// <summary>
        /// Serializes the whole command with Newtonsoft; for client 5 and ids [1,2] this gives
        /// GetMediaItemsMpStatCommand: {"ApiClientId":5,"MediaItemIds":[1,2]}.
        /// </summary>
        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(GetMediaItemsMpStatCommand)}: {json}";
        }
    }

    public class GetMediaItemsMpStatCommandValidator : AbstractValidator<GetMediaItemsMpStatCommand> {
        public GetMediaItemsMpStatCommandValidator() {
            // NotEmpty on an int fails only for 0, the default value, so negative ids pass this
            // rule.
            RuleFor(x => x.ApiClientId).NotEmpty();
            // For a collection, NotEmpty fails on null and on a collection with no elements.
            RuleFor(x => x.MediaItemIds).NotEmpty();
        }
    }

    public class GetMediaItemsMpStatCommandHandler
        : IRequestHandler<GetMediaItemsMpStatCommand, BusinessActionResult<IEnumerable<MediaItemMpStat>>> {
        private readonly IRemotePlayersIntegrationApi _remotePlayersIntegrationApi;

        public GetMediaItemsMpStatCommandHandler(IRemotePlayersIntegrationApi remote_players_integration_api) {
            _remotePlayersIntegrationApi = remote_players_integration_api;
        }

        public async System.Threading.Tasks.Task<
            BusinessActionResult<IEnumerable<MediaItemMpStat>>>
            Handle(GetMediaItemsMpStatCommand request, System.Threading.CancellationToken cancellation_token) {
            // The ids are handed over as the same enumerable the caller supplied, so a lazy
            // sequence is enumerated wherever the API reads it.
            return
                await _remotePlayersIntegrationApi.GetMediaItemsMpStatAsync(request.ApiClientId, request.MediaItemIds);
        }
    }
}
