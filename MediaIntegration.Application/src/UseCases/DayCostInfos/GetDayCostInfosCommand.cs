/*
 * Fetches per-day cost information for one schedule across a date range through MediatR. The
 * command carries the client id, schedule id and start and end dates. The validator requires
 * non-zero ids, dates that are not DateTime.MinValue, and an end that is not earlier than the
 * start. The handler passes the four values in that order to the integration API and returns that
 * result unchanged. ToString serializes the command to JSON for logging.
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

namespace MediaIntegration.Application.UseCases.DayCostInfos
{
    public class GetDayCostInfosCommand : IRequest<BusinessActionResult<IEnumerable<DayCostInfo>>>
    {
        public int ApiClientId { get; }
        public int ScheduleId { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }

        public GetDayCostInfosCommand(int api_client_id, int schedule_id, DateTime start_date, DateTime end_date)
        {
            ApiClientId = api_client_id;
            ScheduleId = schedule_id;
            StartDate = start_date;
            EndDate = end_date;
        }

        public override string ToString()
        {
           string str = JsonConvert.SerializeObject(this);

           return $"GetDayCostInfosCommand: {str}";
        }
    }

    public class GetDayCostInfosCommandValidator : AbstractValidator<GetDayCostInfosCommand>
    {
        public GetDayCostInfosCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.ScheduleId).NotEmpty();
			RuleFor(x => x.StartDate).NotEmpty();
			// A one-day request uses the same date for start and end, which passes; a reversed
			// range fails before any API call.
			RuleFor(x => x.EndDate).NotEmpty().GreaterThanOrEqualTo(x => x.StartDate);
		}
    }

    public class GetDayCostInfosCommandHandler : IRequestHandler<GetDayCostInfosCommand, BusinessActionResult<IEnumerable<DayCostInfo>>>
    {
		private readonly IIntegrationApi _integrationApi;
		
        public GetDayCostInfosCommandHandler(IIntegrationApi integration_api)
        {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<DayCostInfo>>> Handle(GetDayCostInfosCommand request,
            CancellationToken cancellation_token)
        { 
            return await _integrationApi.GetDayCostInfosAsync(request.ApiClientId, request.ScheduleId, request.StartDate, request.EndDate);
        }
    }
}
