/*
 * Uploads a new file for an existing media item. The command carries the user id, the item id and
 * the form file. The validator rejects zero ids and checks a non-null file with
 * MediaFormFileValidator, built from ApiServiceConfig. The handler logs, then returns the
 * integration API's result for the upload.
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
    public class UploadMediaItemContentCommand : IRequest<BusinessActionResult<MediaItemInfo>> {
        public int ApiUserId { get; }
        /// <summary>
        /// Identifies the existing item. No item metadata comes with it, unlike the
        /// update-with-content command.
        /// </summary>
        public int MediaItemId { get; }
        public IFormFile FormFile { get; }

        public UploadMediaItemContentCommand(int api_user_id, int media_item_id, IFormFile form_file) {
            ApiUserId = api_user_id;
            MediaItemId = media_item_id;
            FormFile = form_file;
        }

        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(UploadMediaItemContentCommand)}: {json}";
        }
    }

    public class UploadMediaItemContentCommandValidator : AbstractValidator<UploadMediaItemContentCommand> {
        public UploadMediaItemContentCommandValidator(ApiServiceConfig config) {
            RuleFor(x => x.ApiUserId).NotEmpty();
            RuleFor(x => x.MediaItemId).NotEmpty();
            // The same file checks as the update-with-content command, built from the config this
            // validator receives.
            RuleFor(x => x.FormFile).NotNull().SetValidator(new MediaFormFileValidator(config));
        }
    }

    public class UploadMediaItemContentCommandHandler : IRequestHandler<UploadMediaItemContentCommand,
        BusinessActionResult<MediaItemInfo>> {
        private readonly IIntegrationApi _integrationApi;
        private readonly ILogger<UploadMediaItemContentCommandHandler> _logger;

        public UploadMediaItemContentCommandHandler(IIntegrationApi integration_api,
            ILogger<UploadMediaItemContentCommandHandler> logger) {
            _integrationApi = integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaItemInfo>> Handle(UploadMediaItemContentCommand request,
            CancellationToken cancellation_token) {
            // Logged under UpdateMediaItem, so filtering logs by event id does not separate
            // uploads from metadata updates.
            _logger.ApiLog(LoggingEvents.UpdateMediaItem, "Executing upload media item content: {request}", request);
            return await _integrationApi.UploadMediaItemContentAsync(request.ApiUserId, request.MediaItemId,
                request.FormFile);
        }
    }
}
