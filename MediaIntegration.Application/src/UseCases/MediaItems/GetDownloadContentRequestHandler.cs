/*
 * Handles the download-content request by passing its client id, item id and range to the
 * integration API and returning that call's file stream result unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using AspNetCoreUtils.CustomActionResult;
using CommonUtils;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediatR;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class GetDownloadContentRequestHandler
        : IRequestHandler<GetDownloadContentRequestCommand, BusinessActionResult<FileStreamWithLengthResult>> {
        private readonly IIntegrationApi _integrationApi;

        public GetDownloadContentRequestHandler(IIntegrationApi integration_api) {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<FileStreamWithLengthResult>> Handle(
            GetDownloadContentRequestCommand request,
            CancellationToken cancellation_token) {
            // The range goes through exactly as it arrived, so whether partial content is served,
            // and how, is decided inside GetDownloadContentRequestAsync.
            return await _integrationApi.GetDownloadContentRequestAsync(request.ApiClientId, request.Id, request.Range);
        }
    }
}
