using AspNetCoreUtils.CustomActionResult;
using CommonUtils;
using MediatR;
using MediaIntegration.API.Extensions;
using MediaIntegration.Application.UseCases.MediaItems;
using MediaIntegration.Domain.ApiModels;
using MediaIntegration.Domain.ApiModels.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace MediaIntegration.API.Controllers.v1.mp
{

    /// <summary>
    /// Контроллер работы с медиафайлами
    /// </summary>
    [Authorize(Roles = "MelveNor, JalvoLin, MediaBox")]
    // Подсказываем клиенту - что в ответе нам может быть только JSON
    [Produces("application/json")]
    [Route("api/v{version:apiVersion}/mp/[controller]")]
    [ApiVersion("1.0")]
    [ApiVersion("1.1")]
    [ApiVersion("1.1-mb")]
    [ApiController]
    public class MediaItemsController : ControllerBase
    {
        /// <summary>
        /// конструктор контроллера
        /// </summary>
        /// <param name="mediator">Посредник для обработки асинхронных запросов</param>
        public MediaItemsController(IMediator mediator)
        {
            _mediator = mediator;
        }
        private readonly IMediator _mediator;

        #region v1
        /// <summary>
        /// Получить информацию о списке медиафайлов
        /// </summary>
        /// <returns>Список медиафайлов</returns>
        [HttpGet]
        [Authorize(Roles = "MelveNor, JalvoLin")]
        [MapToApiVersion("1.0")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaItems")]
        public async Task<ActionResult<IEnumerable<MediaItemInfo>>> Get()
        {
            // Controller and action Authorize attributes must both pass. This list therefore
            // narrows access to MelveNor and JalvoLin, and MediaBox callers cannot use the 1.0 list.
            var result = await _mediator.Send(new ReadMediaItemsCommand(User.Id()));
            return result.GetActionResult();
        }

        /// <summary>
        /// Получить информацию о медиафайле
        /// </summary>
        /// <param name="id">id медиафайла</param>
        /// <returns>Информацию о файле</returns> 
        [HttpGet("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaItemById")]
        public async Task<ActionResult<MediaItemInfo>> GetById([FromRoute][Required] int id)
        {
            // GetById maps to no single version, so it serves every declared version.
            // CreatedAtAction links in the create actions depend on it.
            var result = await _mediator.Send(new ReadMediaItemCommand(User.Id(), id));
            return result.GetActionResult();
        }

        /// <summary>
        /// Создать новый медиафайл без контента
        /// </summary>
        /// <param name="media_item">параметры файла</param>
        /// <returns>Информацию о файле</returns> 
        [HttpPost]
        [MapToApiVersion("1.0")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "CreateMediaItem")]
        public async Task<ActionResult<MediaItemInfo>> Post([FromBody][Required]MediaItem media_item)
        {
            // Version 1.0 always passes false for the uniqueness check, so 1.0 clients never get a
            // 409 for a duplicate name. Versions 1.1 and 1.1-mb check by default.
            var result = await _mediator.Send(new CreateMediaItemWithoutContentCommand(User.Id(), media_item, false));
            if (result.HasErrors)
            {
                return result.GetActionResult();
            }
            else
            {
                // The route name "GetById" must match the GetById action. Renaming that action
                // breaks the Location header of every 201 response. GetById maps to no single
                // version, so the link resolves under 1.0, 1.1 and 1.1-mb alike. result.Result is
                // read only after the error check.
                return CreatedAtAction("GetById", new { id = result.Result.Id }, result.Result);
            }
        }

        /// <summary>
        /// Обновить информацию о медиафайле без контента
        /// </summary>
        /// <param name="media_item">параметры файла</param>
        /// <returns>Информацию о файле</returns> 
        [HttpPut]
        [MapToApiVersion("1.0")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UpdateMediaItem")]
        public async Task<ActionResult<MediaItemInfo>> Put([FromBody][Required] MediaItem media_item)
        {
            // As with create, 1.0 updates never check the name for uniqueness.
            var result = await _mediator.Send(new UpdateMediaItemWithoutContentCommand(User.Id(), media_item, false));
            return result.GetActionResult();
        }

        /// <summary>
        /// Удалить медиафайл
        /// </summary>
        /// <param name="id">id медиафайла</param>
        /// <returns></returns> 
        [HttpDelete("{id}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "DeleteMediaItem")]
        public async Task<IActionResult> Delete([FromRoute][Required] int id)
        {
            // The result is typed explicitly because delete returns no item body, only the
            // business outcome.
            BusinessActionResult result = await _mediator.Send(new DeleteMediaItemCommand(User.Id(), id));
            return result.GetActionResult();
        }

        /// <summary>
        /// Загрузить контент медиафайла 
        /// </summary>
        /// <param name="id">id медиафайла</param>
        /// <param name="form_file">Файл формы</param>
        /// <returns></returns>  
        [HttpPut("{id}/Content")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "UploadMediaItemContent")]
        public async Task<ActionResult<MediaItemInfo>> UploadMediaItemContent([FromRoute][Required] int id, [Required] IFormFile form_file)
        {
            // The file must be sent as a multipart form field named form_file. The item is picked
            // by the route id, and its other fields are left as they are.
            var result = await _mediator.Send(new UploadMediaItemContentCommand(User.Id(), id, form_file));
            return result.GetActionResult();
        }

        /// <summary>
        /// Скачать контент медиафайла
        /// </summary>
        /// <param name="id">id медиафайла</param>
        /// <param name="range">Range</param>
        /// <returns></returns>
        [HttpGet("{id}/Content")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "DownloadMediaItemContent")]
        public async Task<IActionResult> DownloadMediaItemContent([FromRoute][Required] int id, [FromHeader(Name = "Range")] string range)
        {
            var result = await _mediator.Send(new GetDownloadContentRequestCommand(User.Id(), id, range));
            // Errors the handler marks as public are returned as they are. Any other failure
            // becomes a plain 400 with a fixed text, so internal details never reach the client.
            // On success the handler's own action result is returned unchanged. The Range header
            // is passed through as a string and is null when the client sends none.
            return result.HasErrors ? result.HasPublicErrorText ? result.ErrorResult() : new BadRequestObjectResult(BusinessActionResultExtension.INTERNAL_BUSINESS_LOGIC_ERROR) : result.Result;
        }

        #endregion v1

        #region V11
        /// <summary>
        /// Получить информацию о списке медиафайлов c paging-filter
        /// </summary>
        /// <param name="filter_params">фильтры и пагинация</param>
        /// <returns>Список медиафайлов</returns>
        [HttpGet]
        [MapToApiVersion("1.1")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaItems")]
        public async Task<ActionResult<PagingResult<MediaItemInfo>>> Get([FromQuery]MediaItemsFilterParams filter_params)
        {
            // Versions 1.1 and 1.1-mb replace the unpaged 1.0 list on the same route. The API
            // version alone selects this overload.
            var result = await _mediator.Send(new ReadMediaItemsWithQueryCommand(User.Id(), filter_params));
            return result.GetActionResult();
        }

        /// <summary>
        /// Создать новый медиафайл без контента
        /// </summary>
        /// <param name="media_item">параметры файла</param>
        /// <param name="check_unique_name">Признак проверки на уникальность имени</param>
        /// <returns>Информацию о файле</returns> 
        [HttpPost]
        [MapToApiVersion("1.1")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(string), 409)]
        [SwaggerOperation(OperationId = "CreateMediaItem")]
        public async Task<ActionResult<MediaItemInfo>> CreateWithoutContent([FromBody][Required]MediaItem media_item, [FromQuery]bool check_unique_name = true)
        {
            // A client can send check_unique_name=false to skip the duplicate-name check. A
            // duplicate otherwise leads to 409.
            var result = await _mediator.Send(new CreateMediaItemWithoutContentCommand(User.Id(), media_item, check_unique_name));
            if (result.HasErrors)
            {
                return result.GetActionResult();
            }
            else
            {
                return CreatedAtAction("GetById", new { id = result.Result.Id }, result.Result);
            }
        }

        /// <summary>
        /// Обновить информацию о медиафайле без контента
        /// </summary>
        /// <param name="media_item">параметры файла</param>
        /// <param name="check_unique_name">Признак проверки на уникальность имени</param>
        /// <returns></returns> 
        [HttpPut]
        [MapToApiVersion("1.1")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(string), 409)]
        [SwaggerOperation(OperationId = "UpdateMediaItem")]
        public async Task<ActionResult<MediaItemInfo>> UpdateWithoutContent([FromBody][Required] MediaItem media_item, [FromQuery] bool check_unique_name = true)
        {
            // A duplicate name leads to 409 unless check_unique_name=false is sent.
            var result = await _mediator.Send(new UpdateMediaItemWithoutContentCommand(User.Id(), media_item, check_unique_name));
            return result.GetActionResult();
        }

        /// <summary>
        /// Создать новый медиафайл c контентом
        /// </summary>
        /// <param name="media_item">параметры файла</param>
        /// <param name="form_file">Файл формы</param>
        /// <param name="check_unique_name">Признак проверки на уникальность имени</param>
        /// <returns>Информацию о файле</returns> 
        [HttpPost("CreateWithContent")]
        [MapToApiVersion("1.1")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(201)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(string), 409)]
        [SwaggerOperation(OperationId = "CreateMediaItemWithContent")]
        public async Task<ActionResult<MediaItemInfo>> CreateWithContent([FromQuery][Required] MediaItem media_item, [Required] IFormFile form_file, [FromQuery]bool check_unique_name = true)
        {
            // The request is multipart, carrying the file in form_file. For that reason the item's
            // fields are bound from the query string instead of the body.
            var result = await _mediator.Send(new CreateMediaItemWithContentCommand(User.Id(), media_item, form_file, check_unique_name));
            if (result.HasErrors)
            {
                return result.GetActionResult();
            }

            return CreatedAtAction("GetById", new { id = result.Result.Id }, result.Result);
        }

        /// <summary>
        /// Обновить информацию о медиафайле c контентом
        /// </summary>
        /// <param name="media_item">параметры файла</param>
        /// <param name="form_file">Файл формы</param>
        /// <param name="check_unique_name">Признак проверки на уникальность имени</param>
        /// <returns>Информацию о файле</returns> 
        [HttpPut("UpdateWithContent")]
        [MapToApiVersion("1.1")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [ProducesResponseType(typeof(string), 409)]
        [SwaggerOperation(OperationId = "UpdateMediaItemWithContent")]
        public async Task<ActionResult<MediaItemInfo>> UpdateWithContent([FromQuery][Required] MediaItem media_item, [Required] IFormFile form_file, [FromQuery] bool check_unique_name = true)
        {
            // The item fields come from the query string and the content from the multipart form,
            // as in CreateWithContent.
            var result = await _mediator.Send(new UpdateMediaItemWithContentCommand(User.Id(), media_item, form_file, check_unique_name));
            return result.GetActionResult();
        }
        #endregion V11

        #region MP
        /// <summary>
        /// Получить информацию об использовании медиафайлов в мп
        /// </summary>
        /// <param name="ids">Список Id медиафайлов</param>
        /// <returns>Список использования медиафайлов</returns>
        [HttpGet("GetMediaPlanUsageStat")]
        [Authorize(Roles = "MediaBox")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "GetMediaItemsMediaPlanUsageStat")]
        public async Task<ActionResult<IEnumerable<MediaItemMpStat>>> GetMediaPlanUsageStat([FromQuery][Required] IEnumerable<int> ids)
        {
            // Only MediaBox may call this, and only through version 1.1-mb. The ids are bound from
            // repeated query keys, for example ids=5&ids=7.
            var result = await _mediator.Send(new GetMediaItemsMpStatCommand(User.Id(), ids));
            return result.GetActionResult();
        }

        /// <summary>
        /// Удалить спота медиа, которые входят в указанный дипазон
        /// </summary>
        /// <param name="id">id медиафайла</param>
        /// <param name="mediaplan_ids">Медиа планы, </param>
        /// <param name="start_time">Дата-время запуска медиафайла</param>
        /// <returns>Список ошибок</returns> 
        [HttpDelete("{id}/RemoveRelativeSpots")]
        [Authorize(Roles = "MediaBox")]
        [MapToApiVersion("1.1-mb")]
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(string), 400)]
        [ProducesResponseType(401)]
        [SwaggerOperation(OperationId = "RemoveRelativeMediaItemSpots")]
        public async Task<ActionResult<GroupUpdateResult<int>>> RemoveRelativeSpots([FromRoute][Required] int id, [FromQuery] List<int> mediaplan_ids, DateTime? start_time = null)
        {
            // If mediaplan_ids is not in the query it binds as an empty list, not null. start_time
            // stays null when omitted. Both are handed to the handler unchanged.
            var result = await _mediator.Send(new RemoveRelativeMediaItemSpotsCommand(User.Id(), id, mediaplan_ids, start_time));
            return result.GetActionResult();
        }
        #endregion MP
    }

}
