/*
 * Adds a required string header named integration_api_key to the Swagger description of each
 * operation whose endpoint metadata has authorization data and no allow-anonymous marker.
 * Operations that fail either check are left unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace AspNetCoreUtils.SwaggerFilters
{
    /// <summary>
    /// Shows the key header that the API authentication reads on every operation that needs an
    /// authorized caller.
    /// </summary>
    public class AuthorizationHeaderParameterOperationFilter : IOperationFilter
    {
        private const string INTEGRATION_API_HEADER = "integration_api_key";

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var metadata = context.ApiDescription.ActionDescriptor.EndpointMetadata;
            // An allow-anonymous marker overrides authorize data, so such endpoints show no key
            // header.
            if (!metadata.OfType<IAuthorizeData>().Any() || metadata.OfType<IAllowAnonymous>().Any())
            {
                return;
            }

            // Parameters may be null for an operation that has none yet, so a list is created
            // first.
            operation.Parameters ??= new List<OpenApiParameter>();
            operation.Parameters.Add(new OpenApiParameter
            {
                Name = INTEGRATION_API_HEADER,
                In = ParameterLocation.Header,
                Required = true,
                Schema = new OpenApiSchema { Type = "string" }
            });
        }
    }
}
