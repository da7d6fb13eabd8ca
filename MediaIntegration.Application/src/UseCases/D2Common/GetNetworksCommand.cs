/*
 * Lists the networks available to one API client through MediatR. The command holds only the
 * client id, the validator requires it to be non-zero, and the handler passes it to the
 * integration API and returns that call's result without changes. ToString serializes the command
 * to JSON behind a type label for log output.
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
    public class GetNetworksCommand : IRequest<BusinessActionResult<IEnumerable<NetworkInfo>>>
    {
        public int ApiClientId { get; }
        public GetNetworksCommand(int api_client_id)
        {
            ApiClientId = api_client_id;     
        }

        public override string ToString()
        {
           string str = JsonConvert.SerializeObject(this);

           return $"GetNetworksCommand: {str}";
        }
    }
    public class GetNetworksCommandValidator : AbstractValidator<GetNetworksCommand>
    {
        public GetNetworksCommandValidator()
        {
            // NotEmpty on an int compares against 0, so this is the only value it rejects.
            RuleFor(x => x.ApiClientId).NotEmpty();
        }
    }

    public class GetNetworksCommandHandler : IRequestHandler<GetNetworksCommand, BusinessActionResult<IEnumerable<NetworkInfo>>>
    {
		private readonly IIntegrationApi _integrationApi;
        public GetNetworksCommandHandler(IIntegrationApi integration_api)
        {
            _integrationApi = integration_api;
        }

        public async Task<BusinessActionResult<IEnumerable<NetworkInfo>>> Handle(GetNetworksCommand request,
            CancellationToken cancellation_token)
        { 
            return await _integrationApi.GetNetworksAsync(request.ApiClientId);
        }
    }
}
