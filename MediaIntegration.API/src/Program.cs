/*
 * Entry point that sets up NLog from nlog.config, builds and prepares the host, then runs it as a
 * Windows-service-capable web host with Startup; any startup or run failure is logged as fatal and
 * rethrown.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;

namespace MediaIntegration.API
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var logger = NLogBuilder.ConfigureNLog("nlog.config").GetCurrentClassLogger();
            try
            {
                logger.Debug("init main");
                var host = await CreateHostBuilder(args).Build().Prepare();
                await host.RunAsync();
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "Stopped program because of exception");
                // Rethrown after logging so the process still fails instead of exiting normally.
                throw;
            }
            finally
            {
                // Flushes and closes NLog targets on every exit path.
                NLog.LogManager.Shutdown();
            }
        }



        private static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(web_builder =>
                {
                    web_builder
                        .ConfigureKestrel((context, options) =>
                        {
                            // Caps request bodies at 100 × 1024 × 1024 = 104,857,600 bytes; the L
                            // suffix keeps the product in long arithmetic.
                            options.Limits.MaxRequestBodySize = 100L * 1024 * 1024;
                        })
                        .UseStartup<Startup>();
                })
                .ConfigureLogging(logging=>
                {
                    // Default providers are removed so NLog, added by UseNLog, is the only sink,
                    // and Trace lets every level reach NLog's own rules.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                })
                .UseNLog()
                .UseWindowsService()
                ;



        }
    }
}
