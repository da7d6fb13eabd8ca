/*
 * Gathers telemetry and posts it to a remote service whose base address comes from configuration,
 * adding the license key and system key as query parameters on every request. Send first uploads
 * recent lines of the local error log, zipped in memory, when that file exists. It then loads play
 * history items, prices each one with its media plan's discounts and its tariff scale, and posts
 * them as JSON. Failures while building or uploading the log archive, or while loading and pricing
 * play history, are logged and swallowed so that part is skipped. A failed license key lookup or a
 * non-success play history response throws to the caller.
 */
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.SolrovanRestApi;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.DtoModels.Mp.Helpers;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Domain.Enums;
using MediaIntegration.Infrastructure.Helpers;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace MediaIntegration.Infrastructure.Services
{
    public class TelemetryService : ITelemetryService
    {
        private const string LOG_SEPARATOR = "|";
        private const string ERROR_LOG_DIRECTORY = "Logs";
        private const string ERROR_LOG = "error.log";
        private const string LOG_FILES_URL = "/api/LogFiles";
        private const string PLAY_HISTORY_URL = "/api/PlayHistory";
        private const string ZIP_EXT = ".zip";

        private readonly HttpClient _httpClient;
        private readonly ApiServiceConfig _config;
        private readonly ILogger _logger;
        private readonly ITariffScaleRepository _tariffScaleRepository;
        private readonly ISolrovanRestApiService _solrovanRestApiService;
        private readonly IMpSettingsRepository _mpSettingsRepository;
        private readonly IPlayHistoryRepository _playHistoryRepository;

        private readonly string _errorLogPath;

        public TelemetryService(HttpClient client, ApiServiceConfig config, ILogger<TelemetryService> logger, ITariffScaleRepository tariff_scale_repository, ISolrovanRestApiService solrovan_rest_api_service, IMpSettingsRepository mp_settings_repository, IPlayHistoryRepository play_history_repository, IWebHostEnvironment web_host_environment)
        {
            // This mutates the injected client, so every later request here passes a relative URL
            // that is resolved against this base address.
            client.BaseAddress = new Uri(config.TelemetryServiceOptions.BaseAddress);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _httpClient = client;
            _config = config;
            _logger = logger;
            _tariffScaleRepository = tariff_scale_repository;
            _solrovanRestApiService = solrovan_rest_api_service;
            _mpSettingsRepository = mp_settings_repository;
            _playHistoryRepository = play_history_repository;

            // In development the log is looked up next to the executing assembly instead of under
            // the content root; either way the path ends in Logs/error.log.
            var content_root_path = web_host_environment.IsDevelopment() ?
                Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) : web_host_environment.ContentRootPath;

            _errorLogPath = Path.Combine(content_root_path, ERROR_LOG_DIRECTORY, ERROR_LOG);
        }

        public async Task Send()
        {
            var license_key = await _solrovanRestApiService.GetLicenseKey();

            var query_params = new Dictionary<string, string>
            {
                ["key"] = license_key.Key, 
                ["syskey"] = license_key.SysKey
            };

            if (File.Exists(_errorLogPath))
            {
                await SendErrorLog(query_params);
            }

            var telemetry_play_history_items = await GetPlayHistoryItems();
            if (telemetry_play_history_items.Any())
            {
                // Posts only when pricing produced items. An empty list, which GetPlayHistoryItems
                // also returns after any error, sends nothing.
                var url = QueryHelpers.AddQueryString(PLAY_HISTORY_URL, query_params);
                var content = ContentHelper.GetStringContent(telemetry_play_history_items);
                using var response = await _httpClient.PostAsync(url, content);
                // Unlike the error log upload, a non-success status here throws out of Send.
                response.EnsureSuccessStatusCode();
            }
        }

        private async Task SendErrorLog(IDictionary<string, string> query_params)
        {
            try
            {
                await using var zip_stream = new MemoryStream();

                // leaveOpen is true so zip_stream stays usable after the archive is disposed,
                // which is when the archive's directory is written. The stream is read only after
                // this block ends.
                using (ZipArchive zip = new ZipArchive(zip_stream, ZipArchiveMode.Create, true, Encoding.UTF8))
                {
                    var zip_entry = zip.CreateEntry(ERROR_LOG, CompressionLevel.Optimal);
                    // The writer is declared inside the archive block, so it is flushed and closed
                    // before the archive is finalized.
                    await using var writer = new StreamWriter(zip_entry.Open());

                    // Acts as a latch: once a line with a recent timestamp is found, that line and
                    // every later one are copied, including lines with no timestamp such as
                    // continuation lines. All lines before it are dropped.
                    bool is_yesterday_line = false;
                    foreach (var file_line in File.ReadLines(_errorLogPath, Encoding.Default))
                    {
                        if (!is_yesterday_line)
                        {
                            is_yesterday_line = IsYesterdayLine(file_line);
                        }

                        if (is_yesterday_line)
                        {
                            await writer.WriteLineAsync(file_line);
                        }
                    }
                }

                if (zip_stream.Length > 0)
                {
                    // Rewinds the stream so StreamContent uploads the archive from its first byte.
                    zip_stream.Position = 0;

                    var url = QueryHelpers.AddQueryString(LOG_FILES_URL, query_params);
                    using var content = ContentHelper.GetMultipartFormDataContent(new StreamContent(zip_stream), "error.log.zip");
                    await _httpClient.PostAsync(url, content);
                }
            }
            catch (Exception e)
            {
                _logger.ApiLog(LoggingEvents.SendTelemetry, e);
            }
        }

        private static bool IsYesterdayLine(string line)
        {
            // The text before the first | separator, skipping empty fields, is taken as the line's
            // timestamp.
            var date_time_str = line.Split(LOG_SEPARATOR, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

            if (date_time_str == null || !DateTime.TryParse(date_time_str, out var date_time))
            {
                return false;
            }

            // Returns true for any timestamp from yesterday's midnight onward, including today's.
            // The text is parsed with the current culture, and an unparsable or missing timestamp
            // counts as old.
            return DateTime.Today.AddDays(-1) <= date_time;
        }

        private async Task<List<TelemetryPlayHistoryItemDto>> GetPlayHistoryItems()
        {
            var items = new List<TelemetryPlayHistoryItemDto>();

            try
            {
                var mp_settings = await _mpSettingsRepository.GetMpSettings();

                items = await _playHistoryRepository.GetTelemetryPlayHistoryAsync();

                await CalculateItemsCostWithDiscounts(items, mp_settings);
            }
            catch (Exception e)
            {
                _logger.ApiLog(LoggingEvents.SendTelemetry, e);
                // Clears anything already loaded, so a failure partway through pricing sends no
                // play history at all.
                items.Clear();
            }

            return items;
        }

        private async Task CalculateItemsCostWithDiscounts(List<TelemetryPlayHistoryItemDto> items, MpSettings mp_settings)
        {
            await using var connection = new SqlConnection(_config.PelrodexConnectionString);
            // Discounts and tariff scales are each fetched once for the distinct ids across all
            // items, rather than once per item.
            var discounts_dictionary = await DiscountsQueryHelper.ReadMpUsedDiscountsAsync(items.Select(x => x.MediaPlanId).Distinct().ToList(), connection);
            var usedTariffScaleIds = items.Select(x => x.TariffScaleId).Distinct().ToList();
            var tariff_scales_dictionary = (await _tariffScaleRepository.GetAsync(usedTariffScaleIds)).ToDictionary(x => x.ID, x => x);
            foreach (var item in items)
            {
                // A media plan with no discounts is priced with an empty discount list.
                var discounts = discounts_dictionary.TryGetValue(item.MediaPlanId, out var discounts_list) ? discounts_list : new List<MpUsedDiscountDto>();
                // A tariff scale id missing from the repository result throws here.
                // GetPlayHistoryItems catches that, so no items are sent.
                var tariff_scale_dto = tariff_scales_dictionary[item.TariffScaleId];
                item.Cost = MpPositionCostHelper.CalculatePositionCost(item, discounts, tariff_scale_dto, mp_settings);
            }
        }
    }
}
