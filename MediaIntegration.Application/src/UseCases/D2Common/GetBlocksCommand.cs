/*
 * Fetches block information for one schedule over a date range through MediatR. The command holds
 * the client id, schedule id and both dates. The validator requires non-zero ids, set dates and an
 * end that is not before the start. The handler hands all four values to the integration API's
 * block lookup and returns its result unchanged. ToString writes the command as JSON behind a type
 * label for logging.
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
    public class GetBlocksCommand : IRequest<BusinessActionResult<IEnumerable<BlockInfo>>>
    {
        public int ApiClientId { get; }
        public int ScheduleId { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }

        public GetBlocksCommand(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date)
        {
            ApiClientId = api_client_id;
            ScheduleId = schedule_id;
            StartDate = start_date;
            EndDate = end_date;
        }

        public override string ToString()
        {
           string str = JsonConvert.SerializeObject(this);

           return $"GetBlocksCommand: {str}";
        }
    }

    public class GetBlocksCommandValidator : AbstractValidator<GetBlocksCommand>
    {
        public GetBlocksCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.ScheduleId).NotEmpty();
			// NotEmpty on a DateTime fails only for default(DateTime), which is DateTime.MinValue.
			RuleFor(x => x.StartDate).NotEmpty();
			// Equal dates pass, so start = end = the same midnight gives a one-point range; an end
			// one tick before the start fails.
			RuleFor(x => x.EndDate).NotEmpty().GreaterThanOrEqualTo(x => x.StartDate);
		}
    }

    public class GetBlocksCommandHandler : IRequestHandler<GetBlocksCommand, BusinessActionResult<IEnumerable<BlockInfo>>>
    {
		private readonly IIntegrationApi _integrationApi;
		
        public GetBlocksCommandHandler(IIntegrationApi integration_api)
        {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<BlockInfo>>> Handle(GetBlocksCommand request,
            CancellationToken cancellation_token)
        { 
            return await _integrationApi.GetBlocksAsync(request.ApiClientId, request.ScheduleId, request.StartDate, request.EndDate);
        }
    }
}
