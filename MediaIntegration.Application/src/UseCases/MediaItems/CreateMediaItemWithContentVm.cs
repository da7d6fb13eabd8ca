/*
 * Defines the request to create a media item and upload its file in one step. The command bundles
 * the API user id, the item model, the uploaded IFormFile and the unique-name flag. The validator
 * checks the id, runs CreateMediaItemValidator on the model, and runs MediaFormFileValidator on
 * the file. MediaFormFileValidator is built from an ApiServiceConfig, so the validator cannot be
 * constructed without one. The handler logs the command and passes all four values to
 * IIntegrationApi.CreateMediaItemWithContentAsync.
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

namespace MediaIntegration.Application.UseCases.MediaItems
{
    /// <summary>
    /// Команда создания носителя и загрузки его содержимого в облако
    /// </summary>
    public class CreateMediaItemWithContentCommand : IRequest<BusinessActionResult<MediaItemInfo>>
    {
        /// <summary>
        /// Идентификатор API пользователя
        /// </summary>
        public int ApiUserId { get; }

        /// <summary>
        /// Модель носителя
        /// </summary>
        public MediaItem MediaItem { get; }

        /// <summary>
        /// Физический файл
        /// </summary>
        public IFormFile FormFile { get; }

        /// <summary>
        /// Флаг, что необходимо проверить отсутствие активных/удаленных носителей с таким же именем
        /// </summary>
        public bool CheckUniqueName { get; }

        /// <summary>
        /// Only a reference to the uploaded file is kept, and nothing here reads its stream. The
        /// integration call receives the same IFormFile instance.
        /// </summary>
        public CreateMediaItemWithContentCommand(int api_user_id, MediaItem media_item, IFormFile form_file, bool check_unique_name)
        {
            ApiUserId = api_user_id;
            MediaItem = media_item;
            FormFile = form_file;
            CheckUniqueName = check_unique_name;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"CreateMediaItemWithContentCommand: {log}";
        }
    }

    public class CreateMediaItemWithContentCommandValidator : AbstractValidator<CreateMediaItemWithContentCommand>
    {
        /// <summary>
        /// config is used only to build MediaFormFileValidator, so the file rules follow its
        /// settings rather than values fixed in this class.
        /// </summary>
        public CreateMediaItemWithContentCommandValidator(ApiServiceConfig config)
        {
            // An id of 0 fails NotEmpty, and any other int passes.
            RuleFor(x => x.ApiUserId)
                .NotEmpty();

            RuleFor(x => x.MediaItem)
                .NotNull()
                .SetValidator(new CreateMediaItemValidator());

            // A null file fails NotNull, and a present file goes through MediaFormFileValidator
            // for the checks it derives from config.
            RuleFor(x => x.FormFile)
                .NotNull()
                .SetValidator(new MediaFormFileValidator(config));
        }
    }

    public class CreateMediaItemWithContentCommandHandler : IRequestHandler<CreateMediaItemWithContentCommand, BusinessActionResult<MediaItemInfo>>
    {
        private readonly IIntegrationApi _integrationApi;
        private readonly ILogger<CreateMediaItemWithContentCommandHandler> _logger;

        public CreateMediaItemWithContentCommandHandler(IIntegrationApi integration_api, ILogger<CreateMediaItemWithContentCommandHandler> logger)
        {
            _integrationApi = integration_api;
            _logger = logger;
        }

        public async Task<BusinessActionResult<MediaItemInfo>> Handle(CreateMediaItemWithContentCommand request, CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.MediaItemCreate, "Executing create media item with content: {request}", request);

            // The arguments are passed in the order user id, model, file, flag, matching the API
            // method's parameter order.
            return await _integrationApi.CreateMediaItemWithContentAsync(request.ApiUserId, request.MediaItem, request.FormFile, request.CheckUniqueName);
        }
    }
}
