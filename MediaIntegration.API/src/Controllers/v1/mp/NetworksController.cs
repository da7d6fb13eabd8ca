/*
 * Lists networks for the calling user by wrapping User.Id() in a GetNetworksCommand, sending it
 * through MediatR and converting the handler's result into the HTTP response. The controller keeps
 * no state besides the injected mediator, and which networks come back is left to the command's
 * handler.
 */
using System.Collections.Generic;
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
    /// Unlike the media plan routes, this one is also served under version 1.1-mb and to the
    /// MediaBox role.
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [ApiVersion("1.1")]
    [ApiVersion("1.1-mb")]
    [Route("api/v{version:apiVersion}/mp/[controller]")]
    [Produces("application/json")]
    [Authorize(Roles = "MelveNor, JalvoLin, MediaBox")]
    public class NetworksController : ControllerBase
    {
        /// <summary>
        /// Injected mediator, the controller's only dependency and the path for every request it
        /// handles.
        /// </summary>
        private readonly IMediator _mediator;

        public NetworksController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Gets networks
        /// </summary>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetNetworks")]
        public async Task<ActionResult<IEnumerable<NetworkInfo>>> Get()
        {
            // No query or route input is read; the caller's id is the only value passed on.
            var result = await _mediator.Send(new GetNetworksCommand(User.Id()));
            return result.GetActionResult();
        }
    }
}
