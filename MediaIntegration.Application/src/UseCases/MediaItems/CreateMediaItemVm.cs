/*
 * Defines the request to create a media item with no content. The command carries the API user id,
 * the item model and a unique-name flag. The validator checks the id and hands the model to
 * CreateMediaItemValidator. The handler logs the command and passes all three values to
 * IIntegrationApi.CreateMediaItemWithoutContentAsync, returning that result unchanged. The
 * command's get-only properties are set once in the constructor.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaItems
{
    /// <summary>
    /// Команда создания носителя без содержимого
    /// </summary>
    public class CreateMediaItemWithoutContentCommand : IRequest<BusinessActionResult<MediaItemInfo>>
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
        /// Флаг, что необходимо проверить отсутствие активных/удаленных носителей с таким же именем
        /// </summary>
        public bool CheckUniqueName { get; }

        /// <summary>
        /// Stores the arguments without checks, so a null media_item or an api_user_id of 0 is
        /// caught only by CreateMediaItemWithoutContentValidator.
        /// </summary>
        public CreateMediaItemWithoutContentCommand(int api_user_id, MediaItem media_item, bool check_unique_name)
        {
            ApiUserId = api_user_id;
            MediaItem = media_item;
            CheckUniqueName = check_unique_name;
        }

        public override string ToString()
        {
            // Json.NET serializes the public properties, giving text like
            // CreateMediaItemWithoutContentCommand:
            // {"ApiUserId":7,"MediaItem":{...},"CheckUniqueName":true}.
            var log = JsonConvert.SerializeObject(this);
            return $"CreateMediaItemWithoutContentCommand: {log}";
        }
    }

    public class CreateMediaItemWithoutContentValidator : AbstractValidator<CreateMediaItemWithoutContentCommand>
    {
        public CreateMediaItemWithoutContentValidator()
        {
            // NotEmpty on an int fails only on the default 0, so a negative id passes this rule.
            RuleFor(x => x.ApiUserId)
                .NotEmpty();

            // NotNull reports a missing model, and CreateMediaItemValidator checks the model's own
            // fields.
            RuleFor(x => x.MediaItem)
                .NotNull()
                .SetValidator(new CreateMediaItemValidator());
        }
    }

    public class CreateMediaItemHandler : IRequestHandler<CreateMediaItemWithoutContentCommand, BusinessActionResult<MediaItemInfo>>
    {
        private readonly ILogger<CreateMediaItemHandler> _logger;
        private readonly IIntegrationApi _integrationApi;

        public CreateMediaItemHandler(IIntegrationApi integration_api, ILogger<CreateMediaItemHandler> logger)
        {
            _logger = logger;
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<MediaItemInfo>> Handle(CreateMediaItemWithoutContentCommand request, CancellationToken cancellation_token)
        {
            _logger.ApiLog(LoggingEvents.MediaItemCreate, "Executing create media item without content: {request}", request);

            // The handler adds no logic, so whatever BusinessActionResult the integration API
            // produces is returned as is.
            return await _integrationApi.CreateMediaItemWithoutContentAsync(request.ApiUserId, request.MediaItem, request.CheckUniqueName);
        }
    }
}
