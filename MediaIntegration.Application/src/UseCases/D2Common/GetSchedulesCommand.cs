/*
 * Lists the schedules of one network for one API client through MediatR. The command carries the
 * client id and the network id, and the validator requires both to be non-zero. The handler
 * forwards the two ids, client first, to the integration API and returns its result as is.
 * ToString renders the command as JSON behind a type label for logs.
 */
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
    public class GetSchedulesCommand : IRequest<BusinessActionResult<IEnumerable<ScheduleInfo>>>
    {
        public int ApiClientId { get; }
        public int NetworkId { get; }

        public GetSchedulesCommand(int api_client_id, int network_id)
        {
            ApiClientId = api_client_id;
            NetworkId = network_id;
        }

        public override string ToString()
        {
           string str = JsonConvert.SerializeObject(this);

           return $"GetSchedulesCommand: {str}";
        }
    }

    public class GetSchedulesCommandValidator : AbstractValidator<GetSchedulesCommand>
    {
        public GetSchedulesCommandValidator()
        {
            RuleFor(x => x.ApiClientId).NotEmpty();
            // A network id of 0 fails here; any other int value, including negatives, passes.
            RuleFor(x => x.NetworkId).NotEmpty();
        }
    }

    public class GetSchedulesCommandHandler : IRequestHandler<GetSchedulesCommand, BusinessActionResult<IEnumerable<ScheduleInfo>>>
    {
		private readonly IIntegrationApi _integrationApi;
        public GetSchedulesCommandHandler(IIntegrationApi integration_api)
        {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<ScheduleInfo>>> Handle(GetSchedulesCommand request,
            CancellationToken cancellation_token)
        { 
            return await _integrationApi.GetSchedulesAsync(request.ApiClientId, request.NetworkId);
        }
    }
}
