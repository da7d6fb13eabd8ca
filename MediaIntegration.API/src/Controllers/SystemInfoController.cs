using MediaIntegration.API.Utils;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace MediaIntegration.API.Controllers
{
    /// <summary>
    ///     Этот контроллер предназначен для получения служебной информации
    ///     </summary>
    [ApiController]
    [Produces("application/json")]
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class SystemInfoController : ControllerBase
    {
        /// <summary>
        /// Not read by any action shown here; it is kept so the DI container still resolves it for
        /// this controller.
        /// </summary>
        private readonly ApiServiceConfig _config;
        private readonly ISolrovanRestApiService _solrovanService;

        private const string SETTINGS_API_KEY = "YOUR_SETTINGS_API_KEY";

        public SystemInfoController(
            ApiServiceConfig config,
            ISolrovanRestApiService solrovan_service)
        {
            _config = config;
            _solrovanService = solrovan_service;
        }

        /// <summary>
        ///     Получить версию ПО
        /// </summary>
        /// <returns>Строка с текущей верией ПО</returns>
        [HttpGet("Version")]
        public IActionResult Version()
        {
            // GetEntryAssembly can be null under some hosts; the null-conditional then prints an
            // empty version.
            var assembly = Assembly.GetEntryAssembly();
            return this.Content($@"
            AssemblyVersion = {assembly?.GetName().Version}");
        }

        /// <summary>
        ///     Получить отладочные записи лога из памяти
        /// </summary>
        /// <returns>Список записей лога</returns>
        [HttpGet("DebugLogs")]
        public ActionResult<List<MemoryLoggerRepoItem>> GetDebugLogs([FromHeader(Name = "api_key")] string settings_api_key)
        {
            // Ordinal string comparison; a missing header binds to null and fails the check with
            // 400 rather than 401.
            if (settings_api_key != SETTINGS_API_KEY)
            {
                return this.BadRequest();
            }

            // Returns what MemoryLoggerRepo holds at call time; an empty log gives an empty list,
            // not an error.
            return MemoryLoggerRepo.ReadAll();
        }

        /// <summary>
        ///     Проверить работоспособность SolrovanApiService
        /// </summary>
        /// <returns>True если работоспособность обеспечена</returns>
        [HttpGet]
        [Route("Solrovan")]
        public async Task<ActionResult<bool>> CheckSolrovanApiService([FromHeader(Name = "api_key")] string settings_api_key)
        {
            if (settings_api_key != SETTINGS_API_KEY)
            {
                return this.BadRequest();
            }

            // Any exception from GetLicenseKey becomes false, so callers get 200 with false
            // instead of a 500 when Solrovan is unreachable.
            try
            {
                await this._solrovanService.GetLicenseKey();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
