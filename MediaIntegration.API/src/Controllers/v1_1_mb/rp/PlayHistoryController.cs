/*
 * Serves a remote player's play history over HTTP for callers in the MediaBox role under API
 * version 1.1-mb. The action does no querying itself: it packs the caller's id, the player id and
 * a date range into a MediatR command. The handler's outcome is then turned into the HTTP
 * response.
 */
using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.PlayHistory;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediatR;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System;

namespace MediaIntegration.API.Controllers.v1_1_mb.rp
{
    /// <summary>
    /// Операции с воспроизведением
    /// </summary>
    [Authorize(Roles = "MediaBox")]
    [Produces("application/json")]
    [Route("api/v{version:apiVersion}/rp/[controller]")]
    [ApiVersion("1.1-mb")]
    [ApiController]
    public class PlayHistoryController : ControllerBase
    {
        #region Константы, переменные

        /// <summary>
        /// Sole dependency, injected by the container; every request is delegated through it.
        /// </summary>
        private readonly IMediator _mediator;

        #endregion
        #region Конструкторы

        public PlayHistoryController(IMediator mediator)
        {
            _mediator = mediator;
        }

        #endregion
        #region Методы

        /// <summary>
        /// Возвращает историю воспроизведения плеера
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetPlayHistoryByPlayerId")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet("{id}")]
        public async Task<ActionResult<System.Collections.Generic.IEnumerable<PlayerPlayHistoryItem>>> GetByPlayerId([Required][FromRoute]int id, [Required][FromQuery]DateTime start_date, [Required][FromQuery]DateTime end_date)
        {
            // Id comes from the route and the dates from the query string, as in GET
            // api/v1.1-mb/rp/PlayHistory/42?start_date=…&end_date=…; User.Id() supplies the caller
            // for the handler.
            var result = await _mediator.Send(new GetPlayHistoryByPlayerCommand(User.Id(),id,start_date,end_date));
            // GetActionResult alone picks the status, so an empty or missing history gets no
            // separate NotFound branch as GetPlayerProfile has.
            return result.GetActionResult();
        }

        #endregion
    }
}
