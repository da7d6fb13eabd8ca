/*
 * Returns the calling user's play history with one GET action. It wraps User.Id() in a
 * GetPlayHistoryCommand, sends it through MediatR and converts the handler's result into the
 * response. The controller keeps no state besides the injected mediator.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.PlayHistory;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace MediaIntegration.API.Controllers.v1.mp
{
    [ApiController]
    [ApiVersion("1.0")]
    [ApiVersion("1.1")]
    [Route("api/v{version:apiVersion}/mp/[controller]")]
    [Produces("application/json")]
    [Authorize(Roles = "MelveNor, JalvoLin")]
    public class PlayHistoryController : ControllerBase
    {
        private readonly IMediator _mediator;

        public PlayHistoryController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Only for MelveNor and JalvoLin, and not served under 1.1-mb, unlike networks and
        /// schedules. The caller's id is the only input.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetPlayHistory")]
        public async Task<ActionResult<IEnumerable<PlayHistoryItem>>> Get()
        {
            // Send awaits the single handler for GetPlayHistoryCommand. GetActionResult then
            // shapes both the success and the error outcome, so no branch is needed here, unlike
            // media plan creation, which checks HasErrors itself to build a 201.
            var result = await _mediator.Send(new GetPlayHistoryCommand(User.Id()));
            return result.GetActionResult();
        }
    }
}
