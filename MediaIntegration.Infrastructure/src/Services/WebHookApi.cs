/*
 * Keeps one web hook per API client. Subscribing creates the client's hook, or rewrites the first
 * stored one, with the new callback URL and custom headers. It then replaces whatever hooks were
 * stored and publishes a hook subscription notification through the mediator. Unsubscribing
 * deletes every stored hook for the client.
 */
using CommonUtils;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediatR;
using System.Linq;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services
{
    public class WebHookApi : IWebHookApi
    {
        private readonly IApiUserHookRepository _hookRepository;
        private readonly IMediator _mediator;

        public WebHookApi(IApiUserHookRepository hook_repository, IMediator mediator)
        {
            _hookRepository = hook_repository;
            _mediator = mediator;
        }

        public async Task<BusinessActionResult> SubscribeAsync(int api_client_id, WebHookSubscription subscription)
        {
            var existing_hooks = await _hookRepository.ReadAllUserApiHooksAsync(api_client_id);
            // Only the first stored hook is reused; any others are removed by the delete below, so
            // the client ends up with a single hook.
            var hook = existing_hooks.FirstOrDefault();
            if (hook == null)
            {
                hook = new ApiUserHookDto
                {
                    ApiUserId = api_client_id,
                    Url = subscription.CallbackUrl,
                    Config = new ApiUserHookConfig
                    {
                        CallbackHeaders = subscription.CallbackCustomHeaders
                    }
                };
            }
            else
            {
                hook.Url = subscription.CallbackUrl;
                hook.Config = new ApiUserHookConfig
                {
                    CallbackHeaders = subscription.CallbackCustomHeaders
                };

                // All hooks are deleted before the updated one is created again, so if the create
                // fails the client is left with no hook.
                await _hookRepository.DeleteAllHooksAsync(api_client_id);
            }

            // A null result from CreateAsync is treated as failure, and no notification is
            // published in that case.
            var success = await _hookRepository.CreateAsync(api_client_id, hook) != null;

            if (!success)
            {
                return new BusinessActionResult("Failed", false);
            }

            var notification_event = NotificationEventFactory.BuildHookSubscriptionEvent(subscription.CallbackCustomHeaders);
            await _mediator.Publish(new WebHookNotification(api_client_id, notification_event));

            return new BusinessActionResult();
        }

        public async Task<BusinessActionResult> UnsubscribeAsync(int api_client_id)
        {
            var existing_hooks = await _hookRepository.ReadAllUserApiHooksAsync(api_client_id);
            // Having no hooks to remove counts as success.
            if (!existing_hooks.Any())
            {
                return new BusinessActionResult();
            }

            var result = true;
            // Deleting continues after a failure so as many hooks as possible are removed, but any
            // single failed delete makes the result Failed.
            foreach (var hook in existing_hooks)
            {
                if (!await _hookRepository.DeleteAsync(api_client_id, hook))
                {
                    result = false;
                }
            }

            return result ? new BusinessActionResult() : new BusinessActionResult("Failed", false);
        }
    }
}
