using Microsoft.Extensions.Configuration;

namespace MediaIntegration.Application.Configs
{
    /// <summary>
    /// Service settings, bound from the root of the host configuration (appsettings.json, where
    /// environment variables may override each key) when the singleton is first resolved.
    /// </summary>
    public class ApiServiceConfig
    {
        public ApiServiceConfig(IConfiguration configuration)
        {
            configuration.Bind(this);
            PelrodexConnectionString = configuration.GetConnectionString("Pelrodex");
        }

        /// <summary>
        /// ConnectionStrings:Pelrodex.
        /// </summary>
        public string PelrodexConnectionString { get; set; }

        public SolrovanRestApiServiceOptions SolrovanRestApiServiceOptions { get; set; }

        public TelemetryServiceOptions TelemetryServiceOptions { get; set; }

        public CacheUpdateOptions CacheUpdateOptions { get; set; }
    }

    public class SolrovanRestApiServiceOptions
    {
        /// <summary>
        /// Absolute address of the content server; request paths are relative to it.
        /// </summary>
        public string BaseAddress { get; set; }

        /// <summary>
        /// File extensions accepted for media content, with the leading dot (".mp3").
        /// </summary>
        public string[] MediaItemExtensions { get; set; }
    }

    public class TelemetryServiceOptions
    {
        /// <summary>
        /// Absolute address of the telemetry server; request paths are relative to it.
        /// </summary>
        public string BaseAddress { get; set; }
    }

    public class CacheUpdateOptions
    {
        /// <summary>
        /// Milliseconds from the end of one DbCheckerBrain run to the start of the next.
        /// </summary>
        public int DefaultTimerInterval { get; set; }

        /// <summary>
        /// A checker runs on every n-th timer tick; checkers scale this value to their own pace.
        /// </summary>
        public int DefaultUpdateIntervalMagnifier { get; set; }
    }
}
