/*
 * Registers the infrastructure layer's services through one public extension method that delegates
 * to private helpers for HTTP clients, caches, repositories and change trackers. Most types are
 * singletons that live as long as the container; the API-facing services are scoped, so each scope
 * gets its own instance. The container creates nothing here: instances are built on first request.
 * The one hand-built registration is the TrackableCacheUpdater, which is assembled from cache
 * singletons registered earlier in the same helper.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using AutoMapper;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.Repositories;
using MediaIntegration.Application.Services;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Application.Services.VirtualGrids;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.BigCaches.Notificators;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Administrations;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Grids;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.MPs;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.Pure;
using MediaIntegration.Infrastructure.Repositories.CacheRepositories.Caches.RPs;
using MediaIntegration.Infrastructure.Repositories.DbHelpers;
using MediaIntegration.Infrastructure.Repositories.NoCacheRepositories;
using MediaIntegration.Infrastructure.Services;
using MediaIntegration.Infrastructure.Services.Api;
using MediaIntegration.Infrastructure.Services.Brains;
using MediaIntegration.Infrastructure.Services.Notifiers;
using Microsoft.Extensions.DependencyInjection;

namespace MediaIntegration.Infrastructure 
{
    public static class ServiceInjector
    {
        /// <summary>
        /// Meant to be called once at startup. A second call would add duplicate registrations, and
        /// when a service type is resolved singly, the last registration wins.
        /// </summary>
        public static void AddIntegrationInfrastructure(this IServiceCollection services)
        {
            services.AddSingleton<ApiServiceConfig>();
            services.AddSingleton<DatabaseVersionChecker>();
            // Scans this assembly for AutoMapper profiles, so a profile added anywhere in the
            // infrastructure project is picked up without editing this list.
            services.AddAutoMapper(typeof(ServiceInjector).Assembly);

            // Other DI
            services.AddHttpClientServices();
            services.AddDbCheckerBrain();
            services.AddCaches();
            services.AddRepositories();

            // Scoped lifetime means one instance per scope, typically per request in ASP.NET Core,
            // so any state these services hold is not shared between scopes.
            services.AddScoped<IApiConfigProvider, ApiConfigProvider>();

            services.AddScoped<IIntegrationApi, IntegrationApi>();
            
            services.AddScoped<IMediaPlanIntegrationApi, MediaPlanIntegrationApi>();
            services.AddScoped<IRemotePlayersIntegrationApi, RemotePlayersIntegrationApi>();
            services.AddScoped<IPlayerMediaPlanIntegrationApi, PlayerMediaPlanIntegrationApi>();

            services.AddScoped<IAuthenticationManager, AuthenticationManager>();
            
            services.AddScoped<IWebHookApi, WebHookApi>();
            // Singleton, unlike the scoped webhook API above. Singletons are created from the root
            // provider, so this sender's constructor dependencies must not be scoped services.
            services.AddSingleton<IWebHookSender, WebHookSender>();

            services.AddSingleton<IVirtualGridNotificationHandler, VirtualGridNotificationHandler>();

            services.AddNotifiers();

            services.AddSingleton<MediaPlanReserveReset>();
            
            // Registered as a plain singleton rather than a hosted service, so registering it here
            // does not start it.
            services.AddSingleton<NightBackgroundService>();
        }

        private static void AddHttpClientServices(this IServiceCollection services)
        {
            // Typed client: the factory injects a configured HttpClient into
            // SolrovanRestApiService and pools handlers, recycling each after five minutes so DNS
            // changes are picked up without exhausting sockets.
            services.AddHttpClient<ISolrovanRestApiService, SolrovanRestApiService>()
                .SetHandlerLifetime(TimeSpan.FromMinutes(5))
                .ConfigurePrimaryHttpMessageHandler(() => 
                {
                    // Pooled handlers are shared by every client instance they serve. Turning
                    // cookies off keeps a cookie from one call from being sent on a later,
                    // unrelated call.
                    return new SocketsHttpHandler()
                    {
                        UseCookies = false
                    };
                });
            
            // No lifetime override, so the factory's default handler lifetime applies.
            services.AddHttpClient<ITelemetryService, TelemetryService>();
            
            // Registers the plain IHttpClientFactory for code that creates untyped clients.
            services.AddHttpClient();
            
        }

        private static void AddNotifiers(this IServiceCollection services)
        {
            // Each change tracker is a singleton, so any state it keeps lasts for the life of the
            // container.
            services.AddSingleton<ApiUserConfigChangeTracker>();
            services.AddSingleton<MediaItemChangeTracker>();
            services.AddSingleton<MediaPlanChangeTracker>();
            services.AddSingleton<MediaPlanToPlayerChangeTracker>();
            services.AddSingleton<MediaPlanToPlayerProfileChangeTracker>();
            services.AddSingleton<PlayerChangeTracker>();
            services.AddSingleton<PlayerStateChangeTracker>();
        }

        private static void AddRepositories(this IServiceCollection services)
        {
            // Cache-backed implementations registered as singletons, which lets them depend on the
            // singleton caches from AddCaches without capturing a shorter-lived service.
            services.AddSingleton<IApiUserRepository, ApiUserCacheRepository>();
            services.AddSingleton<INetworkRepository, NetworkCacheRepository>();
            services.AddSingleton<IScheduleRepository, ScheduleCacheRepository>();
            services.AddSingleton<IGridRepository, GridCacheRepository>();
            services.AddSingleton<ITariffScaleRepository, TariffScaleCacheRepository>();
            services.AddSingleton<IMpSettingsRepository, MpSettingsCacheRepository>();
            services.AddSingleton<IMediaPlanRepository, MediaPlanCacheRepository>();
            services.AddSingleton<IMediaItemRepository, MediaItemCacheRepository>();
            services.AddSingleton<IApiUserHookRepository, ApiUserHookCacheRepository>();

            // These no-cache implementations are singletons too, so their constructor dependencies
            // must also be singletons or transients.
            services.AddSingleton<IPlayHistoryRepository, PlayHistoryNoCacheRepository>();
            services.AddSingleton<IMediaItemNoCacheRepository, MediaItemNoCacheRepository>();
            services.AddSingleton<IPlayerMediaPlanRepository, PlayerMediaPlanCacheRepository>();
            services.AddSingleton<IPlayerRepository, PlayerNoCacheRepository>();
            services.AddSingleton<IPlayerProfileRepository, PlayerProfileNoCacheRepository>();

            services.AddSingleton<IDbTableRowChangeChecker, DbTableRowChangeChecker>();
            
            services.AddSingleton<IVirtualGridRepository, VirtualGridCacheRepository>();
        }
        private static void AddCaches(this IServiceCollection services)
        {
            services.AddSingleton<ApiUserKeyInfoCache>();
            services.AddSingleton<ApiUserExpandedCache>();

            services.AddSingleton<NetworkCache>();
            services.AddSingleton<NetworkExpandedCache>();
            services.AddSingleton<GridIncludeGridDayCache>();
            services.AddSingleton<GridDayIncludePlayBlockCache>();

            services.AddSingleton<TariffScaleIncludeBaseCostCache>();

            services.AddSingleton<MpSettingsCache>();

            services.AddSingleton<CovenanteeIncludeMpCache>();
            services.AddSingleton<CovenanteeIncludePlayerMpCache>();
            
            services.AddSingleton<PhCategoryIncludePhCache>();

            services.AddSingleton<MpIncludeMpPosCache>();
            services.AddSingleton<MpIncludePlayerMpPosCache>();

            // Built by hand because the constructor takes a list of ITrackableCache. The factory
            // runs once, on first resolution, and GetService returns the singletons registered
            // above, so the updater shares one copy of each cache with every other consumer. A new
            // trackable cache must be registered above and also added to this list, or the updater
            // will not see it.
            services.AddSingleton<TrackableCacheUpdater>(ctx =>
                new TrackableCacheUpdater(new List<ITrackableCache>
                {
                    ctx.GetService<ApiUserKeyInfoCache>(),
                    ctx.GetService<ApiUserExpandedCache>(),

                    ctx.GetService<NetworkCache>(),
                    ctx.GetService<NetworkExpandedCache>(),
                    ctx.GetService<GridIncludeGridDayCache>(),
                    ctx.GetService<GridDayIncludePlayBlockCache>(),

                    ctx.GetService<TariffScaleIncludeBaseCostCache>(),

                    ctx.GetService<MpSettingsCache>(),

                    ctx.GetService<CovenanteeIncludeMpCache>(),

                    ctx.GetService<CovenanteeIncludePlayerMpCache>(),
                    
                    ctx.GetService<PhCategoryIncludePhCache>(),

                    ctx.GetService<MpIncludeMpPosCache>(),
                    ctx.GetService<MpIncludePlayerMpPosCache>(),
                },
                    ctx.GetService<Microsoft.Extensions.Logging.ILogger<TrackableCacheUpdater>>()));

            // These three caches are not in the updater's list, so TrackableCacheUpdater does not
            // handle them.
            services.AddSingleton<GridsFullCache>();
            services.AddSingleton<VirtualGridCache>();
            services.AddSingleton<VirtualGridWithUsedTimeCache>();
        }
    }
}
