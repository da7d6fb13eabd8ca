/*
 * Exposes HTTP endpoints for player media plans and their spots, player and profile links, and
 * combined "full" views. Each action takes route, query and body values, adds the caller's
 * identity from User.Id(), wraps them in a command and sends it through MediatR. The handler's
 * result is then turned into the HTTP response by GetActionResult. The two create actions instead
 * return 201 with a Location header on success. The controller keeps no state besides the injected
 * mediator, and its actions need no set calling order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.PlayerMediaPlan;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.Enums;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace MediaIntegration.API.Controllers.v1_1_mb.rp
{
    /// <summary>
    /// Only authenticated callers in the MediaBox role reach these actions. With version 1.1-mb the
    /// list endpoint is api/v1.1-mb/rp/PlayerMediaPlans, because [controller] drops the Controller
    /// suffix. [ApiController] makes the framework answer 400 before an action runs when model
    /// validation fails, such as a missing [Required] body.
    /// </summary>
    [Authorize(Roles = "MediaBox")]
    [ApiVersion("1.1-mb")]
    [Route("api/v{version:apiVersion}/rp/[controller]")]
    [ApiController]
    [Produces("application/json")]
    public class PlayerMediaPlansController : ControllerBase
    {
        /// <summary>
        /// This is the only dependency, and every action uses it only to send its command.
        /// </summary>
        private readonly IMediator _mediator;

        public PlayerMediaPlansController(IMediator mediator)
        {
            _mediator = mediator; 
        }


        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetPlayerMediaPlans")]
        public async Task<ActionResult<IEnumerable<PlayerMediaPlanInfo>>> Get()
        {
            // Every command takes the value of User.Id() as its first argument, so each handler
            // gets the caller together with the request data.
            var act_res = await _mediator.Send(new ReadPlayerMediaPlansCommand(User.Id()));
            return act_res.GetActionResult();
        }


        [HttpGet("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetPlayerMediaPlanById")]
        public async Task<ActionResult<PlayerMediaPlanInfo>> GetById([Required][FromRoute]int id)
        {
            // The id comes from the route. A segment that is not an integer fails binding, and
            // [ApiController] then returns 400 before this line runs.
            var act_res = await _mediator.Send(new ReadPlayerMediaPlanCommand(User.Id(), id));
            return act_res.GetActionResult();
        }


        [HttpPost]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "CreatePlayerMediaPlan")]
        public async Task<ActionResult<PlayerMediaPlanInfo>> Post([Required][FromBody]PlayerMediaPlanInfo media_plan, [FromQuery]int? interval)
        {
            // interval is optional and reaches the command as null when the query leaves it out.
            var act_res = await _mediator.Send(new CreatePlayerMediaPlanCommand(User.Id(), media_plan, interval));
            // The cast is needed because the two branches of the conditional have different types.
            // On success CreatedAtAction answers 201 with a Location header aimed at GetById, so a
            // Result.Id of 42 gives .../PlayerMediaPlans/42. This branch depends on Result being
            // set whenever HasErrors is false.
            return act_res.HasErrors ? act_res.GetActionResult() : (ActionResult<PlayerMediaPlanInfo>)CreatedAtAction(nameof(GetById), new { id = act_res.Result.Id }, act_res.Result);
        }


        [HttpPut]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdatePlayerMediaPlan")]
        public async Task<ActionResult<PlayerMediaPlanInfo>> Put([Required][FromBody]PlayerMediaPlan media_plan)
        {
            // This route has no id, so only the PlayerMediaPlan body can identify the plan to
            // update. It binds a different type from the PlayerMediaPlanInfo that Post accepts.
            var act_res = await _mediator.Send(new UpdatePlayerMediaPlanCommand(User.Id(), media_plan));
            return act_res.GetActionResult();
        }


        [HttpDelete("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "DeletePlayerMediaPlan")]
        public async Task<IActionResult> Delete([Required][FromRoute]int id)
        {
            // This returns a plain IActionResult because a delete has no typed response body.
            var act_res = await _mediator.Send(new DeletePlayerMediaPlanCommand(User.Id(), id));
            return act_res.GetActionResult();
        }


        [HttpPut("{id}/ChangeStatus")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "ChangePlayerMediaPlanStatus")]
        public async Task<ActionResult<PlayerMediaPlanInfo>> ChangeStatus([Required][FromRoute]int id, [Required][FromQuery]MediaPlanStatus status, [FromQuery]int? interval)
        {
            // status is bound from the query into the MediaPlanStatus enum. A value that does not
            // bind gives a 400. interval is optional here, as it is in Post.
            var act_res = await _mediator.Send(new ChangePlayerMediaPlanStatusCommand(User.Id(), id, status, interval));
            return act_res.GetActionResult();
        }


        [HttpGet("{id}/Spots")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetPlayerMediaPlanSpots")]
        public async Task<ActionResult<IEnumerable<Spot>>> GetSpots([Required][FromRoute]int id, [FromQuery]DateTime? start_time, [FromQuery]DateTime? end_time)
        {
            // Either time bound may be left out and reaches the handler as null. How a missing
            // bound narrows the spots is left to the handler.
            var act_res = await _mediator.Send(new ReadPlayerMediaPlanSpotsCommand(User.Id(), id, start_time, end_time));
            return act_res.GetActionResult();
        }


        [HttpPut("{id}/Spots")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdatePlayerMediaPlanSpots")]
        public async Task<ActionResult<GroupUpdateResult<Spot>>> PutSpots([Required][FromRoute]int id, [FromQuery]DateTime? start_time, [FromQuery]DateTime? end_time, [Required][FromBody]List<Spot> spots)
        {
            // The spots list comes before the time bounds here, which is a different order from
            // the action's own parameters. Keep this order if the command's constructor changes.
            var act_res = await _mediator.Send(new UpdatePlayerMediaPlanSpotsCommand(User.Id(), id, spots, start_time, end_time));
            return act_res.GetActionResult();
        }


        [HttpPut("{id}/Spots/Add")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "AddPlayerMediaPlanSpots")]
        public async Task<ActionResult<GroupUpdateResult<Spot>>> AddSpots([Required][FromRoute]int id, [Required][FromBody]List<Spot> spots)
        {
            // Unlike PutSpots, this route takes no time window, so only the plan id and the posted
            // spots reach the command.
            var act_res = await _mediator.Send(new AddPlayerMediaPlanSpotsCommand(User.Id(), id, spots));
            return act_res.GetActionResult();
        }


        [HttpGet("{id}/ToPlayerAndProfiles")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaPlanToPlayerAndProfiles")]
        public async Task<ActionResult<MediaPlanToPlayerAndProfiles>> GetMediaPlanToPlayerAndProfiles([Required][FromRoute]int id)
        {
            // This reads one plan's player and profile assignment, keyed by the route id.
            var act_res = await _mediator.Send(new ReadMediaPlanToPlayerAndProfilesCommand(User.Id(), id));
            return act_res.GetActionResult();
        }


        [HttpPut("{id}/ToPlayerAndProfiles")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdateMediaPlanToPlayerAndProfiles")]
        public async Task<ActionResult<MediaPlanToPlayerAndProfiles>> PutMediaPlanToPlayerAndProfiles([Required][FromRoute]int id, [Required][FromBody]MediaPlanToPlayerAndProfiles media_plan_to_player_and_profiles)
        {
            // The route id is passed after the body object, which is the reverse of the order the
            // action declares them in.
            var act_res = await _mediator.Send(new UpdateMediaPlanToPlayerAndProfilesCommand(User.Id(), media_plan_to_player_and_profiles, id));
            return act_res.GetActionResult();
        }


        /// <summary>
        /// The literal Full segment sets this route apart from "{id}". A request to Full/5 has two
        /// segments, so it can match only this action.
        /// </summary>
        [HttpGet("Full/{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetPlayerMediaPlanFullById")]
        public async Task<ActionResult<PlayerMediaPlanFullInfo>> GetFullById([Required][FromRoute]int id, [FromQuery]DateTime? start_time, [FromQuery]DateTime? end_time)
        {
            var act_res = await _mediator.Send(new ReadPlayerMediaPlanFullCommand(User.Id(), id, start_time, end_time));
            return act_res.GetActionResult();
        }


        [HttpPost("Full")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "CreatePlayerMediaPlanFull")]
        public async Task<ActionResult<PlayerMediaPlanFullResult>> PostFull([Required][FromBody]PlayerMediaPlanFullInfo media_plan_full, [FromQuery]int? interval)
        {
            // The same optional interval as in Post goes into the full-create command.
            var act_res = await _mediator.Send(new CreatePlayerMediaPlanFullCommand(User.Id(), media_plan_full, interval));
            // The Location header uses Result.MediaPlan.Id, so the nested MediaPlan must be set on
            // success. The link points at GetFullById without start_time or end_time, so following
            // it reads the plan with no time window.
            return act_res.HasErrors ? act_res.GetActionResult() : (ActionResult<PlayerMediaPlanFullResult>)CreatedAtAction(nameof(GetFullById), new { id = act_res.Result.MediaPlan.Id }, act_res.Result);
        }


        [HttpPut("Full")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdatePlayerMediaPlanFull")]
        public async Task<ActionResult<PlayerMediaPlanFullResult>> PutFull([Required][FromBody]PlayerMediaPlanFull media_plan_full, [FromQuery]int? interval, [FromQuery]DateTime? start_time, [FromQuery]DateTime? end_time)
        {
            // This is the only action that sends interval and a time window together. Any of them
            // may be null when the query leaves it out.
            var act_res = await _mediator.Send(new UpdatePlayerMediaPlanFullCommand(User.Id(), media_plan_full, interval, start_time, end_time));
            return act_res.GetActionResult();
        }
    }
}
