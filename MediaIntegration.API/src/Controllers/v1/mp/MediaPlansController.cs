using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.MediaPlans;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace MediaIntegration.API.Controllers.v1.mp
{
    /// <summary>
    /// Served for API versions 1.0 and 1.1 only, and only to callers in the MelveNor or JalvoLin
    /// role. Every action puts the caller's User.Id() into its MediatR command, so each command
    /// carries who is asking.
    /// </summary>
    [ApiController]
    [ApiVersion("1.0")]
    [ApiVersion("1.1")]
    [Route("api/v{version:apiVersion}/mp/[controller]")]
    [Produces("application/json")]
    [Authorize(Roles = "MelveNor, JalvoLin")]
    public class MediaPlansController : ControllerBase
    {
        private readonly IMediator _mediator;

        public MediaPlansController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Gets media plans
        /// </summary>
        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaPlans")]
        public async Task<ActionResult<IEnumerable<MediaPlanInfo>>> Get()
        {
            var result = await _mediator.Send(new ReadMediaPlansCommand(User.Id()));
            return result.GetActionResult();
        }

        /// <summary>
        /// Gets media plan by Id
        /// </summary>
        /// <param name="id">Id of media plan</param>
        [HttpGet("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaPlanById")]
        public async Task<ActionResult<MediaPlanInfo>> GetById([Required, FromRoute] int id)
        {
            var result = await _mediator.Send(new ReadMediaPlanCommand(User.Id(), id));
            return result.GetActionResult();
        }

        /// <summary>
        /// Creates new media plan
        /// </summary>
        /// <param name="media_plan">MediaPlan object</param>
        /// <param name="interval">(for compat)MediaPlan interval type</param>
        [HttpPost]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "CreateMediaPlan")]
        public async Task<ActionResult<MediaPlanInfo>> Post([Required, FromBody] MediaPlanInfo media_plan, [FromQuery] int? interval)
        {
            // interval is optional and passed on as null when the query string leaves it out.
            var result = await _mediator.Send(new CreateMediaPlanCommand(User.Id(), media_plan, interval));
            // Errors must return before CreatedAtAction, because that line reads result.Result.Id,
            // which is only used on success.
            if (result.HasErrors)
                return result.GetActionResult();
            // Gives 201 with a Location header built from the GetById route. A new plan with Id 42
            // gets a Location ending in /mp/MediaPlans/42. Renaming GetById breaks this link.
            return CreatedAtAction(nameof(GetById), new {id = result.Result.Id}, result.Result);
        }

        /// <summary>
        /// Updates media plan
        /// </summary>
        /// <param name="media_plan">MediaPlan object</param>
        [HttpPut]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdateMediaPlan")]
        public async Task<ActionResult<MediaPlanInfo>> Put([Required, FromBody] MediaPlan media_plan)
        {
            // The route has no id, so the command gets only the body. Unlike Post, this action
            // binds a MediaPlan rather than a MediaPlanInfo, though both return MediaPlanInfo.
            var result = await _mediator.Send(new UpdateMediaPlanCommand(User.Id(), media_plan));
            return result.GetActionResult();
        }

        /// <summary>
        /// Deletes media plan
        /// </summary>
        /// <param name="id">Id of media plan</param>
        [HttpDelete("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "DeleteMediaPlan")]
        public async Task<IActionResult> Delete([Required, FromRoute] int id)
        {
            var result = await _mediator.Send(new DeleteMediaPlanCommand(User.Id(), id));
            return result.GetActionResult();
        }

        /// <summary>
        /// Changes media plan status
        /// </summary>
        /// <param name="id">Id of media plan</param>
        /// <param name="status">New status</param>
        /// <param name="interval">(for compat) Interval type</param>
        [HttpPut("{id}/ChangeStatus")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "ChangeStatusMediaPlan")]
        public async Task<ActionResult<MediaPlanInfo>> ChangeStatus([Required, FromRoute] int id,
            [Required, FromQuery] MediaPlanStatus status, [FromQuery] int? interval)
        {
            // status comes from the query string. A value that can't convert to MediaPlanStatus
            // makes [ApiController] return 400 before this line runs.
            var result = await _mediator.Send(new ChangeMediaPlanStatusCommand(User.Id(), id, status, interval));
            return result.GetActionResult();
        }

        /// <summary>
        /// Gets spots by media plan Id
        /// </summary>
        /// <param name="id">Id of media plan</param>
        [HttpGet("{id}/Spots")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaPlanSpots")]
        public async Task<ActionResult<IEnumerable<Spot>>> GetSpots([Required, FromRoute] int id)
        {
            var result = await _mediator.Send(new ReadMediaPlanSpotsCommand(User.Id(), id));
            return result.GetActionResult();
        }

        /// <summary>
        /// Updates spots in media plan
        /// </summary>
        /// <param name="id">Id of media plan</param>
        /// <param name="spots">List of new(unidentified) or updated spots</param>
        [HttpPut("{id}/Spots")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdateMediaPlanSpots")]
        public async Task<ActionResult<GroupUpdateResult<Spot>>> PutSpots([Required, FromRoute] int id,
            [Required, FromBody] List<Spot> spots)
        {
            // One call sends the whole list, and the reply is a GroupUpdateResult of spots rather
            // than a single plan.
            var result = await _mediator.Send(new UpdateMediaPlanSpotsCommand(User.Id(), id, spots));
            return result.GetActionResult();
        }
    }
}
