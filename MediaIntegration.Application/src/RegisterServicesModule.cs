/*
 * Registers the application layer's MediatR handlers, its two pipeline behaviours and its
 * FluentValidation validators into the service collection.
 */
using System.Reflection;
using FluentValidation;
using MediatR;
using MediaIntegration.Application.Behaviour;
using Microsoft.Extensions.DependencyInjection;

namespace MediaIntegration.Application
{
    public static class RegisterServicesModule
    {
        public static IServiceCollection AddMpIntegrationServices(this IServiceCollection services)
        {
            var application_assembly = typeof(RegisterServicesModule).Assembly;

            // Handlers are found by scanning this assembly only.
            services.AddMediatR(application_assembly);
            services.AddCommonBehaviorsModule();
            services.AddValidatorsFromAssemblies(new[] { application_assembly }, ServiceLifetime.Transient);
            // Static global setting, so it turns off FluentValidation's localized messages for the
            // whole process, not just this container.
            FluentValidation.ValidatorOptions.Global.LanguageManager.Enabled = false;
            return services;
        }

        public static void AddCommonBehaviorsModule(this IServiceCollection services)
        {
            // The logging behaviour is registered before the validation behaviour, so in MediatR's
            // pipeline logging wraps validation.
            services.AddTransient(typeof(IPipelineBehavior<,>), typeof(MediatrRequestLoggingBehavior<,>));
            services.AddTransient(typeof(IPipelineBehavior<,>), typeof(RequestValidationBehavior<,>));
        }
    }
}
