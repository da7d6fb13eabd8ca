/*
 * Lists schedules of one network for the caller. The network_id query value and User.Id() go into
 * a GetSchedulesCommand, MediatR routes it to its handler, and the returned result is converted
 * into the response. Besides the injected mediator, the controller keeps no state.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.D2Common;
using MediaIntegration.Domain.ApiModels;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace MediaIntegration.API.Controllers.v1.mp
{
    /// <summary>
    /// Same version set and roles as NetworksController, including 1.1-mb and MediaBox.
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [ApiVersion("1.1")]
    [ApiVersion("1.1-mb")]
    [Route("api/v{version:apiVersion}/mp/[controller]")]
    [Produces("application/json")]
    [Authorize(Roles = "MelveNor, JalvoLin, MediaBox")]
    public class SchedulesController : ControllerBase
    {
        /// <summary>
        /// Injected mediator, used by the single action.
        /// </summary>
        private readonly IMediator _mediator;

        public SchedulesController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Gets schedules
        /// </summary>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetSchedules")]
        public async Task<ActionResult<IEnumerable<ScheduleInfo>>> Get([Required, FromQuery] int network_id)
        {
            // network_id is bound from the query string, not the route. For example, GET
            // api/v1/mp/Schedules?network_id=5 passes 5 along with the caller's id.
            var result = await _mediator.Send(new GetSchedulesCommand(User.Id(), network_id));
            return result.GetActionResult();
        }
    }
}
