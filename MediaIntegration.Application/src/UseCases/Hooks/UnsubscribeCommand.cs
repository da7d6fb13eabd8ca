/*
 * Carries the client id for a web-hook unsubscribe request; ToString writes it as JSON behind a
 * type label.
 */
using CommonUtils;
using MediatR;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.Hooks
{
	public class UnsubscribeCommand : IRequest<BusinessActionResult>
	{
		public int ApiClientId { get; }

		public UnsubscribeCommand(int api_client_id)
		{
			ApiClientId = api_client_id;
		}

		public override string ToString()
		{
			string str = JsonConvert.SerializeObject(this);

			return $"UnsubscribeCommand: {str}";
		}
	}
}
