/*
 * Test-only hook that lets a MelveNor or JalvoLin caller push a NotificationEvent through MediatR
 * as a WebHookNotification, under version 1.0 only and hidden from API descriptions.
 */
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Domain.ApiModels.WebHooks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MediaIntegration.API.Controllers.v1.mp.tests
{
    //для тестов

    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{version:apiVersion}/mp/tests/[controller]")]
    [Produces("application/json")]
    [Authorize(Roles = "MelveNor, JalvoLin")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class HooksController : ControllerBase
    {
        private readonly IMediator _mediator;

        public HooksController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpPost]
        public async Task Post([FromBody] NotificationEvent notification_event)
        {
            // Publish hands the notification to every registered handler and returns no value, so
            // the action sends back no body.
            await _mediator.Publish(new WebHookNotification(User.Id(), notification_event));
        }
    }
}
