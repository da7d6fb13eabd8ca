/*
 * Reads a single media item. The command carries a client id and an item id, the validator rejects
 * zero for either, and the handler returns the integration API's result for that pair without
 * changing it.
 */
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class ReadMediaItemCommand : IRequest<BusinessActionResult<MediaItemInfo>> {
        public int ApiClientId { get; }
        public int Id { get; }

        public ReadMediaItemCommand(int api_client_id, int id) {
            ApiClientId = api_client_id;
            Id = id;
        }

        /// <summary>
        /// Produces the command name followed by its JSON, for example ReadMediaItemCommand:
        /// {"ApiClientId":3,"Id":10}.
        /// </summary>
        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(ReadMediaItemCommand)}: {json}";
        }
    }

    public class ReadMediaItemValidator : AbstractValidator<ReadMediaItemCommand> {
        public ReadMediaItemValidator() {
            // NotEmpty on these int properties fails only on 0, so any other value, including a
            // negative one, is accepted.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
        }
    }

    public class ReadMediaItemHandler : IRequestHandler<ReadMediaItemCommand, BusinessActionResult<MediaItemInfo>> {
        private readonly IIntegrationApi _integrationApi;

        public ReadMediaItemHandler(IIntegrationApi integration_api) {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<MediaItemInfo>> Handle(ReadMediaItemCommand request,
            CancellationToken cancellation_token) {
            // A missing item or an API failure comes back inside the BusinessActionResult, not as
            // a separate branch here.
            return await _integrationApi.ReadMediaItemAsync(request.ApiClientId, request.Id);
        }
    }
}
