/*
 * Fetches the integration API configuration for one API client through MediatR. The command
 * carries the client id, the validator requires that id to be non-zero, and the handler passes it
 * to the config provider and returns the provider's result as is. ToString serializes the command
 * to JSON behind a type label so it reads clearly in logs.
 */
using FluentValidation;
using CommonUtils;
using MediatR;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using MediaIntegration.Application.Services;
using MediaIntegration.Domain.ApiModels.Configs;

namespace MediaIntegration.Application.UseCases.Configs
{
	public class GetConfigCommand : IRequest<BusinessActionResult<IntegrationApiConfig>>
	{
		public int ApiClientId { get; }

		public GetConfigCommand(int api_client_id)
		{
			ApiClientId = api_client_id;
		}

		public override string ToString()
		{
			string str = JsonConvert.SerializeObject(this);

			return $"GetConfigCommand: {str}";
		}
	}

	public class GetConfigCommandValidator : AbstractValidator<GetConfigCommand>
	{
		public GetConfigCommandValidator()
		{
			// NotEmpty on an int fails only for 0, the default value, so negative ids still pass.
			RuleFor(x => x.ApiClientId).NotEmpty();
		}
	}

	public class GetConfigCommandHandler : IRequestHandler<GetConfigCommand, BusinessActionResult<IntegrationApiConfig>>
	{
		private readonly IApiConfigProvider _apiConfigProvider;
		public GetConfigCommandHandler(IApiConfigProvider api_config_provider)
		{
			_apiConfigProvider = api_config_provider;
		}

		public async Task<BusinessActionResult<IntegrationApiConfig>> Handle(GetConfigCommand request, CancellationToken cancellation_token)
		{
			return await _apiConfigProvider.GetConfigAsync(request.ApiClientId);
		}
	}
}
