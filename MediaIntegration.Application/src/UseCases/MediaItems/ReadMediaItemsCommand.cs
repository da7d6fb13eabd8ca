/*
 * Lists all media items for one API client. The command holds only the client id, and the
 * validator checks that it is not zero. The handler returns the integration API's collection
 * result unchanged, with no paging or filtering; the query variant does those.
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

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class ReadMediaItemsCommand : IRequest<BusinessActionResult<IEnumerable<MediaItemInfo>>> {
        public int ApiClientId { get; }

        public ReadMediaItemsCommand(int api_client_id) {
            ApiClientId = api_client_id;
        }

        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(ReadMediaItemsCommand)}: {json}";
        }
    }

    public class ReadMediaItemsValidator : AbstractValidator<ReadMediaItemsCommand> {
        public ReadMediaItemsValidator() {
            // The only rule: a client id of 0 fails, and every other value passes.
            RuleFor(x => x.ApiClientId).NotEmpty();
        }
    }

    public class ReadMediaItemsHandler
        : IRequestHandler<ReadMediaItemsCommand, BusinessActionResult<IEnumerable<MediaItemInfo>>> {
        private readonly IIntegrationApi _integrationApi;

        public ReadMediaItemsHandler(IIntegrationApi integration_api) {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<MediaItemInfo>>> Handle(ReadMediaItemsCommand request,
            CancellationToken cancellation_token) {
            // Calls the single-argument ReadMediaItemsAsync overload; the filtered, paged overload
            // takes a MediaItemsFilterParams as well.
            return await _integrationApi.ReadMediaItemsAsync(request.ApiClientId);
        }
    }
}
