/*
 * Builds the Swagger generation settings: one document per API version reported by the version
 * provider, with title and description taken from ApiVersions.OpenApiInfo, plus an
 * authorization-header operation filter, a document filter for each webhook payload type, XML doc
 * comments and annotation support. The options infrastructure calls Configure when
 * SwaggerGenOptions are first resolved, so the version provider must already be registered.
 */
using System.IO;
using System.Linq;
using AspNetCoreUtils.SwaggerFilters;
using MediaIntegration.API.Controllers;

using MediaIntegration.Domain.ApiModels.WebHooks;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.Annotations;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace MediaIntegration.API
{
    public sealed class ConfigureSwaggerOptions : IConfigureOptions<SwaggerGenOptions>
    {
        private readonly IApiVersionDescriptionProvider _provider;

        public ConfigureSwaggerOptions(IApiVersionDescriptionProvider provider)
        {
            _provider = provider;
        }

        public void Configure(SwaggerGenOptions options)
        {
            // The GroupName of each description becomes the document name; ApiVersions.OpenApiInfo
            // throws for a version missing from its table.
            foreach (var description in _provider.ApiVersionDescriptions)
            {
                options.SwaggerDoc(description.GroupName, ApiVersions.OpenApiInfo(description));
            }

            options.OperationFilter<AuthorizationHeaderParameterOperationFilter>();

            options.DocumentFilter<CustomModelDocumentFilter<NotificationEvent>>();
            options.DocumentFilter<CustomModelDocumentFilter<BlocksChangedEventParams>>();
            options.DocumentFilter<CustomModelDocumentFilter<BlockFreeTimeInfo>>();
            options.DocumentFilter<CustomModelDocumentFilter<ScheduleFreeTimeInfo>>();
            options.DocumentFilter<CustomModelDocumentFilter<MediaItemsChangedEventParams>>();
            options.DocumentFilter<CustomModelDocumentFilter<MediaPlansChangedEventParams>>();
            options.DocumentFilter<CustomModelDocumentFilter<PlayersChangedEventParams>>();

            // Set the comments path for the Swagger JSON and UI.
            var xml_files = Directory.EnumerateFiles(System.AppContext.BaseDirectory,"*.xml", SearchOption.TopDirectoryOnly)
                .Where(x=>new FileInfo(x).Name.StartsWith("MediaIntegration"))
                .ToList();

            // Only files in the application base directory itself whose name starts with
            // MediaIntegration (case-sensitive) are fed in, so MediaIntegration.API.xml is read
            // while Swashbuckle.AspNetCore.SwaggerGen.xml is skipped.
            xml_files.ForEach(xml_file =>
            {
                        options.IncludeXmlComments(xml_file);
                        
            });
                
            options.EnableAnnotations();
            options.DescribeAllParametersInCamelCase();
        }
    }
}
