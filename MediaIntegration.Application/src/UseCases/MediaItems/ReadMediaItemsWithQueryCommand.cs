/*
 * Reads media items page by page using filter parameters. The command pairs a client id with
 * MediaItemsFilterParams. The validator chain adds a date-order check to the inherited paging
 * rules, and the handler passes both values to the filtered ReadMediaItemsAsync overload,
 * returning its paging result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.MediaItems {
    public class ReadMediaItemsWithQueryCommand : IRequest<BusinessActionResult<PagingResult<MediaItemInfo>>> {
        public int ApiClientId { get; }
        public MediaItemsFilterParams FilterParams { get; }

        public ReadMediaItemsWithQueryCommand(int api_client_id, MediaItemsFilterParams filter_params) {
            ApiClientId = api_client_id;
            FilterParams = filter_params;
        }

        public override string ToString() {
            var json = JsonConvert.SerializeObject(this);
            return $"{nameof(ReadMediaItemsWithQueryCommand)}: {json}";
        }
    }

    /// <summary>
    /// Inherits whatever paging rules BasePagingQueryValidator defines and adds the check that the
    /// creation dates are in order.
    /// </summary>
    public class MediaItemsFilterParamsValidator : BasePagingQueryValidator<MediaItemsFilterParams> {
        public MediaItemsFilterParamsValidator() {
            // The rule runs only when both dates are set. If CreatedAfter is one day later than
            // CreatedBefore, it fails with the message below. Equal dates pass, and so does a
            // filter with only one date or neither.
            RuleFor(x => x.CreatedBefore)
                .Must((filters, x) => x >= filters.CreatedAfter)
                .When(filters => filters.CreatedBefore.HasValue && filters.CreatedAfter.HasValue).WithMessage(
                    filters => "CreatedBefore must be greater or equal to CreatedAfter");
        }
    }

    public class ReadMediaItemsWithQueryCommandValidator : AbstractValidator<ReadMediaItemsWithQueryCommand> {
        public ReadMediaItemsWithQueryCommandValidator() {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // FluentValidation does not run a child validator on a null property, so a null
            // FilterParams passes here and reaches the handler as null.
            RuleFor(x => x.FilterParams).SetValidator(new MediaItemsFilterParamsValidator());
        }
    }

    public class ReadMediaItemsWithQueryCommandHandler : IRequestHandler<ReadMediaItemsWithQueryCommand,
        BusinessActionResult<PagingResult<MediaItemInfo>>> {
        private readonly IIntegrationApi _integrationApi;

        public ReadMediaItemsWithQueryCommandHandler(IIntegrationApi integration_api) {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<PagingResult<MediaItemInfo>>> Handle(
            ReadMediaItemsWithQueryCommand request, CancellationToken cancellation_token) {
            // Uses the two-argument overload, so the filters and paging are applied by the
            // integration API, not in this handler.
            return
                await _integrationApi.ReadMediaItemsAsync(request.ApiClientId, request.FilterParams);
        }
    }
}
