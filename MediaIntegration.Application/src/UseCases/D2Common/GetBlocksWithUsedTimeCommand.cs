/*
 * Fetches block information for one schedule over a date range, in the variant that asks the
 * integration API for the used-time figures. The command carries the client id, schedule id and
 * dates, and the validator checks them with the same rules as the plain block query. The handler
 * forwards them in that order to GetBlocksWithUsedTimeAsync and returns whatever result comes
 * back. ToString serializes every public property to JSON for logs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Newtonsoft.Json;
using FluentValidation;
using CommonUtils;
using MediaIntegration.Application.Services.Api;

namespace MediaIntegration.Application.UseCases.D2Common
{
    public class GetBlocksWithUsedTimeCommand : IRequest<BusinessActionResult<IEnumerable<BlockInfo>>>
    {
        public int ApiClientId { get; }
        public int ScheduleId { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }

        public GetBlocksWithUsedTimeCommand(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date)
        {
            ApiClientId = api_client_id;
            ScheduleId = schedule_id;
            StartDate = start_date;
            EndDate = end_date;
        }

        public override string ToString()
        {
           string str = JsonConvert.SerializeObject(this);

           return $"GetBlocksWithUsedTimeCommand: {str}";
        }
    }

    public class GetBlocksWithUsedTimeCommandValidator : AbstractValidator<GetBlocksWithUsedTimeCommand>
    {
        public GetBlocksWithUsedTimeCommandValidator()
        {
            // For int ids, NotEmpty rejects only 0; a value like -5 is accepted.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.ScheduleId).NotEmpty();
			RuleFor(x => x.StartDate).NotEmpty();
			// The end date may equal the start date; with start 10:00 and end 09:59 on the same
			// day, validation fails.
			RuleFor(x => x.EndDate).NotEmpty().GreaterThanOrEqualTo(x => x.StartDate);
		}
    }

    public class GetBlocksWithUsedTimeCommandHandler : IRequestHandler<GetBlocksWithUsedTimeCommand, BusinessActionResult<IEnumerable<BlockInfo>>>
    {
		private readonly IIntegrationApi _integrationApi;
        public GetBlocksWithUsedTimeCommandHandler(IIntegrationApi integration_api)
        {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<BlockInfo>>> Handle(GetBlocksWithUsedTimeCommand request,
            CancellationToken cancellation_token)
        {
            return await _integrationApi.GetBlocksWithUsedTimeAsync(request.ApiClientId, request.ScheduleId, request.StartDate, request.EndDate);
        }
    }
}
