/*
 * Carries a web-hook subscription request for one API client. ToString renders the id and the
 * whole subscription object as JSON behind a type label.
 */
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediatR;
using Newtonsoft.Json;
using CommonUtils;

namespace MediaIntegration.Application.UseCases.Hooks
{
	public class SubscribeCommand : IRequest<BusinessActionResult>
	{
		public int ApiClientId { get; }
		public WebHookSubscription Subscription { get; }

		public SubscribeCommand(int api_client_id, WebHookSubscription subscription)
		{
			ApiClientId = api_client_id;
			Subscription = subscription;
		}

		public override string ToString()
		{
			string str = JsonConvert.SerializeObject(this);

			return $"SubscribeCommand: {str}";
		}
	}
}
