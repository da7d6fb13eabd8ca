/*
 * Defines a MediatR request for play history by API client alone, a validator that requires a
 * non-zero client ID, and a handler that passes that ID to IIntegrationApi. Unlike the by-player
 * request, it goes through IIntegrationApi rather than the remote players API and takes no date
 * range.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.PlayHistory
{
    public class
        GetPlayHistoryCommand : IRequest<BusinessActionResult<IEnumerable<PlayHistoryItem>>>
    {
        public int ApiClientId { get; }

        public GetPlayHistoryCommand(int api_client_id)
        {
            ApiClientId = api_client_id;
        }

        /// <summary>
        /// Produces the type name followed by the command serialized to JSON.
        /// </summary>
        public override string ToString()
        {
            string serializedObject = JsonConvert.SerializeObject(this);
            return $"{nameof(GetPlayHistoryCommand)}: {serializedObject}";
        }
    }

    public class GetPlayHistoryCommandValidator : AbstractValidator<GetPlayHistoryCommand>
    {
        public GetPlayHistoryCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
        }
    }

    public class GetPlayHistoryCommandHandler : IRequestHandler<GetPlayHistoryCommand,
        BusinessActionResult<IEnumerable<PlayHistoryItem>>>
    {
        private readonly IIntegrationApi _integrationApi;

        public GetPlayHistoryCommandHandler(IIntegrationApi integration_api)
        {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<PlayHistoryItem>>> Handle(
            GetPlayHistoryCommand request, CancellationToken cancellation_token)
        {
            // Returns the API's result unchanged, with no filtering or mapping; the cancellation
            // token is not forwarded.
            return await _integrationApi.GetPlayHistoryAsync(request.ApiClientId);
        }
    }
}
