/*
 * Exposes a controller with a liveness text and a media-content download that forwards to MediatR.
 * The download sends a GetDownloadContentRequestCommand holding a user id, the route id and the
 * raw Range header, then returns either an error result or the handler's own result.
 */
using MediaIntegration.Application.UseCases.MediaItems;
using AspNetCoreUtils.CustomActionResult;
using CommonUtils;
using MediaIntegration.API.Extensions;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using IActionResult = Microsoft.AspNetCore.Mvc.IActionResult;

namespace MediaIntegration.API.Controllers
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]")]
    public class TestController : ControllerBase
    {
        private readonly IMediator _mediator;

        public TestController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        public string Get()
        {
            // DateTime.Now gives the server's local time.
            return $"MediaIntegration.API is running - {DateTime.Now}";
        }

        [HttpGet("mp/MediaItems/{id}/Content")]
        public async Task<IActionResult> DownloadMediaItemContent(
            [Required] [FromRoute] int id,
            [FromHeader(Name = "Range")] string range
        )
        {
            // The user id is the constant 5, so every call is sent as that same user.
            var userId = 5;

            var response = await _mediator.Send(new GetDownloadContentRequestCommand(userId, id, range));

            if (response.HasErrors)
            {
                // Errors without public text become a 400 carrying only the
                // INTERNAL_BUSINESS_LOGIC_ERROR constant.
                return response.HasPublicErrorText ? response.ErrorResult() : new BadRequestObjectResult(BusinessActionResultExtension.INTERNAL_BUSINESS_LOGIC_ERROR);
            }
            else
            {
                return response.Result;
            }
        }
    }
}
