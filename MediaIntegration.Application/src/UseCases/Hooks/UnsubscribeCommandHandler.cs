/*
 * Handles an unsubscribe command. It first logs the request under the unsubscription event, then
 * asks the web-hook API to remove the client's subscription by client id and returns that result
 * as is.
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
    public class UnsubscribeCommandHandler : IRequestHandler<UnsubscribeCommand, BusinessActionResult>
    {
        private readonly ILogger<UnsubscribeCommandHandler> _logger;
        private readonly IWebHookApi _webHookApi;

        public UnsubscribeCommandHandler(IWebHookApi web_hook_api,
            ILogger<UnsubscribeCommandHandler> logger)
        {
            _logger = logger;
            _webHookApi = web_hook_api;
        }

        public async Task<BusinessActionResult> Handle(UnsubscribeCommand request, CancellationToken cancellation_token)
        {
            // The log entry comes before the call, so the attempt is recorded even when
            // UnsubscribeAsync throws.
            _logger.ApiLog(LoggingEvents.Unsubscription, "Execution unsubscribe: {request}", request);

            return await _webHookApi.UnsubscribeAsync(request.ApiClientId);
        }
    }
}
