/*
 * Registers the core driver, logging, broadcast, connection, telemetry, settings, startup and
 * update services with the dependency-injection container in one call, mostly as singletons so
 * each interface resolves to one shared instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Jaldaren.Core.Services;
using Jaldaren.Core.Models;

namespace Jaldaren.Core;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Calling this twice adds duplicate registrations; resolving a single service then returns the
    /// last one added.
    /// </summary>
    public static IServiceCollection AddJaldarenCore(this IServiceCollection services)
    {
        // Core services
        services.AddSingleton<IDriverStatusProbe, DriverStatusProbe>();
        services.AddSingleton<IDriverManager, DriverManager>();
        services.AddSingleton<IDriverService, DriverService>();
        services.AddSingleton<ILoggingService, LoggingService>();
        services.AddSingleton<IBroadcastService, BroadcastService>();
        services.AddSingleton<IConnectionController, ConnectionController>();
        services.AddSingleton<ITelemetryService, TelemetryService>();
        services.AddSingleton<IStreamContextProbe, StreamContextProbe>();
        // Register the no-op settings service.
        services.AddSingleton<ISettingsService, NoOpSettingsService>();
        
        // Start with Windows
        services.AddSingleton<IStartupService, StartupService>();
        
        // Updates
        services.AddHttpClient<IUpdateService, UpdateService>();
        // Registered as its own concrete type, so consumers must request the class itself.
        services.AddSingleton<UpdateConfiguration>();
        services.AddSingleton<IUpdatePolicyState, UpdatePolicyState>();
        services.AddSingleton<IProcessLauncher, ProcessLauncher>();
        
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
