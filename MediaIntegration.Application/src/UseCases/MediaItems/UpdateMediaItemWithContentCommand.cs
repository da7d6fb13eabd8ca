/*
 * Updates a media item's metadata and its uploaded file together. The validator needs
 * ApiServiceConfig to build the file validator. It checks the user id, the item through
 * UpdateMediaItemValidator and the file through MediaFormFileValidator. The handler logs the
 * request and forwards all four values to the integration API.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class UpdateMediaItemWithContentCommand : IRequest<BusinessActionResult<MediaItemInfo>> {
        public int ApiUserId { get; }
        public MediaItem MediaItem { get; }
        public IFormFile FormFile { get; }
        /// <summary>
        /// Passed through to UpdateMediaItemWithContentAsync, which acts on it; the command itself
        /// does no name checking.
        /// </summary>
        public bool CheckUniqueName { get; }

        public UpdateMediaItemWithContentCommand(int api_user_id, MediaItem media_item,
            IFormFile form_file, bool check_unique_name) {
            ApiUserId = api_user_id;
            MediaItem = media_item;
            FormFile = form_file;
            CheckUniqueName = check_unique_name;
        }

        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(UpdateMediaItemWithContentCommand)}: {json}";
        }
    }

    public class UpdateMediaItemWithContentCommandValidator : AbstractValidator<UpdateMediaItemWithContentCommand> {
        /// <summary>
        /// Since the constructor takes ApiServiceConfig, this validator can only be built where
        /// that configuration is available, and it hands the config to MediaFormFileValidator.
        /// </summary>
        public UpdateMediaItemWithContentCommandValidator(ApiServiceConfig config) {
            RuleFor(x => x.ApiUserId).NotEmpty();
            // NotNull reports a missing item. The child validator runs only on a non-null value,
            // so a null never reaches UpdateMediaItemValidator.
            RuleFor(x => x.MediaItem).NotNull().SetValidator(new UpdateMediaItemValidator());
            // The file is checked the same way: NotNull first, then MediaFormFileValidator using
            // the config passed in.
            RuleFor(x => x.FormFile).NotNull().SetValidator(new MediaFormFileValidator(config));
        }
    }

    public class UpdateMediaItemWithContentCommandHandler : IRequestHandler<UpdateMediaItemWithContentCommand,
        BusinessActionResult<MediaItemInfo>> {
        private readonly IIntegrationApi _integrationApi;
        private readonly ILogger<UpdateMediaItemWithContentCommandHandler> _logger;

        public UpdateMediaItemWithContentCommandHandler(IIntegrationApi integration_api,
            ILogger<UpdateMediaItemWithContentCommandHandler> logger) {
            _integrationApi = integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaItemInfo>> Handle(UpdateMediaItemWithContentCommand request,
            CancellationToken cancellation_token) {
            // Logs under the UpdateMediaItem event id before the upload call, so an entry exists
            // even if the call throws.
            _logger.ApiLog(LoggingEvents.UpdateMediaItem, "Executing update media item with content: {request}", request);
            // The id passed here is ApiUserId, where most other media item commands use
            // ApiClientId.
            return await _integrationApi.UpdateMediaItemWithContentAsync(request.ApiUserId, request.MediaItem,
                request.FormFile, request.CheckUniqueName);
        }
    }
}
