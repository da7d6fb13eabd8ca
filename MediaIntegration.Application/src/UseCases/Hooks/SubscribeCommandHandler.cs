/*
 * Handles a subscribe command. It first writes a subscription log entry that includes the request,
 * then passes the client id and subscription to the web-hook API and returns that API's result
 * unchanged.
 */
using CommonUtils;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services;
using MediaIntegration.Domain.Enums;
using MediatR;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace MediaIntegration.Application.UseCases.Hooks
{
    public class SubscribeCommandHandler : IRequestHandler<SubscribeCommand, BusinessActionResult>
    {
        private readonly ILogger<SubscribeCommandHandler> _logger;
        private readonly IWebHookApi _webHookApi;

        public SubscribeCommandHandler(IWebHookApi web_hook_api,
            ILogger<SubscribeCommandHandler> logger)
        {
            _logger = logger;
            _webHookApi = web_hook_api;
        }

        public async Task<BusinessActionResult> Handle(SubscribeCommand request, CancellationToken cancellation_token)
        {
            // The log entry is written before the call, so the attempt is recorded even if
            // SubscribeAsync throws.
            _logger.ApiLog(LoggingEvents.Subscription, "Execution subscribe: {request}", request);

            return await _webHookApi.SubscribeAsync(request.ApiClientId, request.Subscription);
        }
    }
}
