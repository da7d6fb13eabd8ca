using System.Threading.Tasks;
using MediaIntegration.API.Extensions;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using MediaIntegration.Application.UseCases.PlayerProfiles;
using System.ComponentModel.DataAnnotations;
using MediaIntegration.Domain.ApiModels.Common;

namespace MediaIntegration.API.Controllers.v1_1_mb.rp
{
    /// <summary>
    /// Операции с профилями пользователей
    /// </summary>
    [Authorize(Roles = "MediaBox")]
    [Produces("application/json")]
    [Route("api/v{version:apiVersion}/rp/[controller]")]
    [ApiVersion("1.1-mb")]
    [ApiController]
    public class PlayerProfilesController : ControllerBase
    {
        #region Константы, переменные

        /// <summary>
        /// Every action forwards a command through this mediator; the controller keeps no other
        /// state.
        /// </summary>
        private readonly IMediator _mediator;

        #endregion
        #region Конструкторы

        public PlayerProfilesController(IMediator mediator)
        {
            _mediator = mediator;
        }

        #endregion
        #region Методы

        /// <summary>
        /// Возвращает список профилей
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetPlayerProfiles")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet]
        public async Task<ActionResult<PagingResult<PlayerProfile>>> GetPlayerProfiles([FromQuery] PlayerProfileFilterParams filter_params)
        {
            // Every command starts with the caller's id from User.Id(). filter_params binds as a
            // whole object from the query string.
            var result = await _mediator.Send(new ReadPlayerProfilesCommand(User.Id(),filter_params));
            return result.GetActionResult();
        }

        /// <summary>
        /// Возвращает профиль по Id
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "GetPlayerProfile")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpGet("{id}")]
        public async Task<ActionResult<PlayerProfile>> GetPlayerProfile([Required][FromRoute]int id)
        {
            var result = await _mediator.Send(new ReadPlayerProfileCommand(User.Id(), id));
            // A read with no errors but a null result becomes 404 here. Errors are checked first,
            // so a failed read still goes through GetActionResult instead of being reported as not
            // found.
            if (!result.HasErrors && result.Result == null)
            {
                return NotFound();
            }
            return result.GetActionResult();
        }

        /// <summary>
        /// Создает профиль с новый id
        /// </summary>
        /// <response code="201">Профиль создан. В ответе новый Id</response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        /// <response code="409">Профиль с таким именем существует</response>
        [SwaggerOperation(OperationId = "CreatePlayerProfile")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(string), 409)]
        [HttpPost]
        public async Task<ActionResult<PlayerProfile>> CreatePlayerProfile([Required][FromBody]BasePlayerProfile profile, [FromQuery]bool check_unique_name = true)
        {
            // check_unique_name is true when omitted from the query and is passed to the handler
            // unchanged.
            var result = await _mediator.Send(new CreatePlayerProfileCommand(User.Id(), profile, check_unique_name));
            // This error branch must come before CreatedAtAction, which reads result.Result.Id to
            // build the response.
            if (result.HasErrors)
            {
                return result.GetActionResult();
            }
            // Returns 201 with a Location header that points at GetPlayerProfile. The anonymous
            // key Id fills the route's {id}, because route values match regardless of case. For
            // example, a new profile with Id 15 gives a Location ending in rp/PlayerProfiles/15.
            return CreatedAtAction(nameof(GetPlayerProfile), new { Id = result.Result.Id }, result.Result);
        }

        /// <summary>
        /// Обновляет данные профиля
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        /// <response code="409">Профиль с таким именем существует</response>
        [SwaggerOperation(OperationId = "UpdatePlayerProfile")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(string), 409)]
        [HttpPut]
        public async Task<ActionResult<PlayerProfile>> UpdatePlayerProfile([Required][FromBody]PlayerProfile profile, [FromQuery]bool check_unique_name = true)
        {
            // The route has no id, so the profile to update is identified only by the request
            // body.
            var result = await _mediator.Send(new UpdatePlayerProfileCommand(User.Id(), profile, check_unique_name));
            return result.GetActionResult();
        }

        /// <summary>
        /// Удаляет профиль плеера с заданным Id
        /// </summary>
        /// <response code="200"></response>
        /// <response code="400">Ошибка получения данных</response>
        /// <response code="401">Пользователь не авторизован</response>
        [SwaggerOperation(OperationId = "DeletePlayerProfile")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeletePlayerProfile([Required][FromRoute]int id)
        {
            // As with the other actions, both success and error responses come from
            // GetActionResult.
            var result = await _mediator.Send(new DeletePlayerProfileCommand(User.Id(), id));
            return result.GetActionResult();
        }
        #endregion
    }
}
