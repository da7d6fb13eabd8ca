/*
 * Updates a media item's metadata without a file. The command holds a client id, the item and a
 * uniqueness flag. The validator checks the id and runs UpdateMediaItemValidator on a non-null
 * item. The handler logs, then returns the result of UpdateMediaItemWithoutContentAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class UpdateMediaItemWithoutContentCommand : IRequest<BusinessActionResult<MediaItemInfo>> {
        public int ApiClientId { get; }
        public MediaItem MediaItem { get; }
        /// <summary>
        /// Passed to the API call as given; no rule here reads or restricts it.
        /// </summary>
        public bool CheckUniqueName { get; }

        public UpdateMediaItemWithoutContentCommand(int api_client_id, MediaItem media_item, bool check_unique_name) {
            ApiClientId = api_client_id;
            MediaItem = media_item;
            CheckUniqueName = check_unique_name;
        }

        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(UpdateMediaItemWithoutContentCommand)}: {json}";
        }
    }

    public class UpdateMediaItemWithoutContentValidator : AbstractValidator<UpdateMediaItemWithoutContentCommand> {
        public UpdateMediaItemWithoutContentValidator() {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // Uses the same UpdateMediaItemValidator as the with-content command, so both update
            // paths apply the same item rules.
            RuleFor(x => x.MediaItem).NotNull().SetValidator(new UpdateMediaItemValidator());
        }
    }

    /// <summary>
    /// Handles UpdateMediaItemWithoutContentCommand despite its shorter name; the with-content
    /// command has its own handler.
    /// </summary>
    public class UpdateMediaItemHandler
        : IRequestHandler<UpdateMediaItemWithoutContentCommand, BusinessActionResult<MediaItemInfo>> {
        private readonly ILogger<UpdateMediaItemHandler> _logger;

        private readonly IIntegrationApi _integrationApi;

        public UpdateMediaItemHandler(IIntegrationApi integration_api, ILogger<UpdateMediaItemHandler> logger) {
            _logger = logger;
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<MediaItemInfo>> Handle(
            UpdateMediaItemWithoutContentCommand request, CancellationToken cancellation_token) {
            // Shares the UpdateMediaItem event id with the with-content handler, and only the
            // message text distinguishes the two.
            _logger.ApiLog(LoggingEvents.UpdateMediaItem, "Executing update media item without content: {request}", request);
            return await _integrationApi.UpdateMediaItemWithoutContentAsync(request.ApiClientId, request.MediaItem,
                request.CheckUniqueName);
        }
    }
}
