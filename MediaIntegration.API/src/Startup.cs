using MediaIntegration.API.Middleware;
using MediaIntegration.Application;
using MediaIntegration.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace MediaIntegration.API
{
    public class Startup
    {
        /// <summary>
        /// The default scheme: every request goes through ApiAuthenticationHandler, which reads the
        /// integration_api_key header.
        /// </summary>
        public const string API_KEY_SCHEME = "ApiKey";

        public void ConfigureServices(IServiceCollection services)
        {
            // Newtonsoft, so the models' [JsonProperty] and [JsonConverter] attributes apply.
            services.AddControllers().AddNewtonsoftJson();

            // The version is the URL segment v{version:apiVersion}; a request without one (api/Test,
            // api/SystemInfo) is served as the default version 1.0.
            services.AddApiVersioning(options =>
            {
                options.ApiVersionReader = new UrlSegmentApiVersionReader();
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.ReportApiVersions = true;
            });
            // One group per version (v1, v1.1, v1.1-mb), read by ConfigureSwaggerOptions and the
            // Swagger UI below.
            services.AddVersionedApiExplorer(options =>
            {
                options.GroupNameFormat = "'v'VVV";
                options.SubstituteApiVersionInUrl = true;
            });

            services.AddSwaggerGen();
            services.AddSwaggerGenNewtonsoftSupport();
            services.AddTransient<IConfigureOptions<SwaggerGenOptions>, ConfigureSwaggerOptions>();

            services.AddAuthentication(API_KEY_SCHEME)
                .AddScheme<AuthenticationSchemeOptions, ApiAuthenticationHandler>(API_KEY_SCHEME, null);
            services.AddAuthorization();

            // Multipart uploads get the same 100 MB as Kestrel's MaxRequestBodySize in Program.
            services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = 100L * 1024 * 1024);

            services.AddMpIntegrationServices();
            services.AddIntegrationInfrastructure();
        }

        public void Configure(IApplicationBuilder app, IApiVersionDescriptionProvider provider)
        {
            app.UseSwagger();
            app.UseSwaggerUI(options =>
            {
                foreach (var description in provider.ApiVersionDescriptions)
                {
                    options.SwaggerEndpoint($"/swagger/{description.GroupName}/swagger.json", description.GroupName);
                }
            });

            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
