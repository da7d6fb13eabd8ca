/*
 * Defines deletion of a media item on behalf of an API client. The command holds the client id and
 * the item id, and the validator requires both to be non-zero. The handler logs the command under
 * LoggingEvents.MediaItemDelete and returns the non-generic BusinessActionResult of
 * IIntegrationApi.DeleteMediaItemAsync.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaItems
{
    /// <summary>
    /// Команда удаления носителя
    /// </summary>
    public class DeleteMediaItemCommand : IRequest<BusinessActionResult>
    {
        /// <summary>
        /// Идентификатор API пользователя
        /// </summary>
        public int ApiClientId { get; }

        /// <summary>
        /// Id носителя
        /// </summary>
        public int Id { get; }

        /// <summary>
        /// The client id comes first and the item id second. Both are int, so swapping them at a
        /// call site still compiles.
        /// </summary>
        public DeleteMediaItemCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id = id;
        }

        public override string ToString()
        {
            var log = JsonConvert.SerializeObject(this);
            return $"DeleteMediaItemCommand: {log}";
        }
    }

    public class DeleteMediaItemValidator : AbstractValidator<DeleteMediaItemCommand>
    {
        public DeleteMediaItemValidator()
        {
            // Both rules reject only 0. For example, ApiClientId 3 with Id 0 fails on Id alone.
            RuleFor(x => x.ApiClientId)
                .NotEmpty();

            RuleFor(x => x.Id)
                .NotEmpty();
        }
    }

    public class DeleteMediaItemHandler : IRequestHandler<DeleteMediaItemCommand, BusinessActionResult>
    {
        private readonly ILogger<DeleteMediaItemHandler> _logger;
        private readonly IIntegrationApi _integrationApi;

        public DeleteMediaItemHandler(IIntegrationApi integration_api, ILogger<DeleteMediaItemHandler> logger)
        {
            _logger = logger;
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult> Handle(DeleteMediaItemCommand request, CancellationToken cancellation_token)
        {
            // The log entry is written before the delete is attempted, so it appears even when the
            // API reports a failure.
            _logger.ApiLog(LoggingEvents.MediaItemDelete, "Executing delete media item {request}", request);

            return await _integrationApi.DeleteMediaItemAsync(request.ApiClientId, request.Id);
        }
    }
}
