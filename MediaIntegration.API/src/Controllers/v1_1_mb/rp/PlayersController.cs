using MediaIntegration.Application.UseCases.Players;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using MediatR;
using Swashbuckle.AspNetCore.Annotations;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.ScheduleSlices;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using System.ComponentModel.DataAnnotations;
using MediaIntegration.Domain.ApiModels.Common;

namespace MediaIntegration.API.Controllers.v1_1_mb.rp
{
    /// <summary>
    /// Операции с плеерами
    /// </summary>
    [Authorize(Roles = "MediaBox")]
    [Produces("application/json")]
    [Route("api/v{version:apiVersion}/rp/[controller]")]
    [ApiVersion("1.1-mb")]
    [ApiController]
    public class PlayersController : ControllerBase
    {
        #region Константы, переменные

        private readonly IMediator _mediator;

        #endregion
        #region Конструкторы

        public PlayersController(IMediator mediator)
        {
            _mediator = mediator;
        }

        #endregion
        #region Методы

        /// <summary>
        /// Возвращает список плееров
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetPlayers")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet]
        public async Task<ActionResult<PagingResult<PlayerInfo>>> GetPlayers([FromQuery]PlayerFilterParams filter_params)
        {
            // Returns a paged list. The properties of filter_params bind from the query string.
            var result = await _mediator.Send(new ReadAllPlayersCommand(User.Id(),filter_params));
            return result.GetActionResult();
        }

        /// <summary>
        /// Возвращает информацию по плееру по его Id
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetPlayer")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet("{id}")]
        public async Task<ActionResult<PlayerInfo>> GetPlayer([Required][FromRoute]int id)
        {
            // Unlike GetPlayerProfile, a null result is not turned into 404 here. It goes to
            // GetActionResult as is.
            var result = await _mediator.Send(new ReadPlayerCommand(User.Id(), id));
            return result.GetActionResult();
        }

        /// <summary>
        /// Обновляет плеер
        /// </summary>
        /// <response code="200">В случае, если все ошибки обработались в БД с возвратом кодов ошибок</response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "UpdatePlayer")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpPut]
        public async Task<ActionResult<PlayerInfo>> UpdatePlayer([Required][FromBody]Player player)
        {
            // The route has no id, so the player to update is identified only by the request body.
            var result = await _mediator.Send(new UpdatePlayerCommand(User.Id(), player));
            return result.GetActionResult();
        }

        /// <summary>
        /// Изменяет заданные параметры для заданных плееров
        /// </summary>
        /// <response code="200">В случае, если все ошибки обработались в БД с возвратом кодов ошибок</response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "UpdatePlayerGroupParams")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpPut("UpdateGroupParams")]
        public async Task<ActionResult<GroupUpdateResult<int>>> UpdateGroupParams([FromQuery][Required]System.Collections.Generic.List<int> ids, [FromQuery]PlayerGroupParams group_params)
        {
            // Both ids and group_params come from the query string. ids binds from repeated keys,
            // so ?ids=3&ids=7 gives [3, 7]. The response docs say errors handled in the database
            // come back inside a 200 result, not as 400.
            var result = await _mediator.Send(new UpdatePlayersGroupParamsCommand(User.Id(), ids, group_params));
            return result.GetActionResult();
        }

        /// <summary>
        /// Выполняет отвязку заданных плееров
        /// </summary>
        /// <response code="200">В случае, если все ошибки обработались в БД с возвратом кодов ошибок</response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "UnboundPlayers")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpPut("Unbound")]
        public async Task<ActionResult<GroupUpdateResult<int>>> UnboundPlayers([FromQuery][Required]System.Collections.Generic.List<int> ids)
        {
            // This uses PUT rather than DELETE and takes ids the same way, for example
            // ?ids=3&ids=7. As with group updates, errors handled in the database are reported
            // inside the 200 result.
            var result = await _mediator.Send(new UnboundPlayersCommand(User.Id(), ids));
            return result.GetActionResult();
        }
        #endregion
    }
}
