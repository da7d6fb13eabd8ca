/*
 * Runs startup work on a built host before it starts: the database version check must pass first,
 * and only then is ServiceStartupNotification published through MediatR to its handlers.
 */
using System;
using System.Threading.Tasks;
using MediaIntegration.Application.UseCases.Notifications;
using MediaIntegration.Infrastructure.Services;
using MediatR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace MediaIntegration.API
{
    public static class HostExtensions
    {
        public static async Task<IHost> Prepare(this IHost host)
        {

            var databaseVersionChecker = host.Services.GetRequiredService<DatabaseVersionChecker>();
            // Throwing here stops startup before the notification is sent.
            await databaseVersionChecker.CheckOrThrowAsync();

            var mediatr = host.Services.GetService<IMediator>();
            await mediatr.Publish(new ServiceStartupNotification());

            return host;
        }
    }
}
