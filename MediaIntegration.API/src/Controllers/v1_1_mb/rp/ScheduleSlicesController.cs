/*
 * Returns schedule and advertising slices for one date, either for a single player or for a player
 * profile within a given schedule. It is limited to MediaBox callers on API version 1.1-mb. Both
 * actions only build a MediatR command carrying the caller's id from User.Id() and send it.
 * GetActionResult then maps the handler's result to the HTTP response. Unlike the play-history
 * controller, every id here is read from the query string, not the route.
 */
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using System.ComponentModel.DataAnnotations;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using MediaIntegration.Application.UseCases.ScheduleSlices;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using System;

namespace MediaIntegration.API.Controllers.v1_1_mb.rp
{
    /// <summary>
    /// Операции с расписанием
    /// </summary>
    [Authorize(Roles = "MediaBox")]
    [Produces("application/json")]
    [Route("api/v{version:apiVersion}/rp/[controller]")]
    [ApiVersion("1.1-mb")]
    [ApiController]
    public class ScheduleSlicesController : ControllerBase
    {
        #region Константы, переменные

        /// <summary>
        /// Injected mediator; the controller holds no other state, so each request is handled
        /// independently.
        /// </summary>
        private readonly IMediator _mediator;

        #endregion
        #region Конструкторы

        public ScheduleSlicesController(IMediator mediator)
        {
            _mediator = mediator;
        }

        #endregion
        #region Методы

        /// <summary>
        /// Возвращает срез расписания и рекламы заданного плеера
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetScheduleSliceByPlayerId")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet("GetByPlayerId")]
        public async Task<ActionResult<System.Collections.Generic.IEnumerable<RemotePlayerBlockInfo>>> GetByPlayerId(
            [Required][FromQuery]int id, [Required][FromQuery]DateTime date)
        {
            // Called as GET api/v1.1-mb/rp/ScheduleSlices/GetByPlayerId?id=7&date=…, where id is
            // the player id taken from the query.
            var result = await _mediator.Send(new GetScheduleSliceByPlayerCommand(User.Id(), id, date));
            // Errors and data alike pass through GetActionResult; no extra handling is applied.
            return result.GetActionResult();
        }

        /// <summary>
        /// Возвращает срез расписания и рекламы заданного профиля
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetScheduleSliceByPlayerProfileId")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet("GetByProfileId")]
        public async Task<ActionResult<System.Collections.Generic.IEnumerable<RemotePlayerBlockInfo>>> GetByProfileId(
            [Required][FromQuery]int id, [Required][FromQuery]int schedule_id, [Required][FromQuery]DateTime date)
        {
            // Arguments are positional and id and schedule_id are both int, so swapping them would
            // still compile but query the wrong profile or schedule. For example,
            // ?id=3&schedule_id=10 sends profile 3 and schedule 10, in that order.
            var result = await _mediator.Send(new GetScheduleSliceByPlayerProfileCommand(User.Id(), id, schedule_id, date));
            // Same response mapping as GetByPlayerId, so both endpoints report failures
            // identically.
            return result.GetActionResult();
        }
        #endregion
    }
}
