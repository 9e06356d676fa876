/*
 * Registers the client's services in the dependency-injection container: status streaming and
 * aggregation, UI dispatcher access, window, tray and navigation services, view models, the
 * network pipeline, noise filtering and a UDP control channel. Most long-lived services are
 * registered once as a concrete singleton. Factories then expose that same singleton through an
 * interface and as a hosted service, so consumers and the host share one instance. Factories run
 * lazily on first resolve, so the order of these registrations within the collection does not
 * matter.
 */
using System;
using System.Security.Principal;
using CommunityToolkit.Mvvm.Messaging;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Hosting;
using Jaldaren.Client.Network;
using Jaldaren.Client.Services;
using Jaldaren.Client.ViewModels;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Dispatching;

namespace Jaldaren.Client;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Calls AddJaldarenControlChannel itself, so callers get the control-channel registrations
    /// too; calling both methods would register those services twice.
    /// </summary>
    public static IServiceCollection AddJaldarenUI(this IServiceCollection services)
    {
        // Core status providers
        services.AddSingleton<IStatusStreamProvider>(provider => provider.GetRequiredService<StatusStreamService>());
        services.AddSingleton<StatusStreamService>();
        services.AddHostedService(provider => provider.GetRequiredService<StatusStreamService>());

        // Status aggregator
        services.AddSingleton<StatusAggregator>();
        services.AddSingleton<IStatusAggregator>(provider => provider.GetRequiredService<StatusAggregator>());
        services.AddHostedService(provider => provider.GetRequiredService<StatusAggregator>());

        // Dispatcher queue bridge
        services.AddSingleton<IDispatcherQueueProvider>(provider =>
        {
            // Runs on the first resolve of IDispatcherQueueProvider, not at registration. It
            // prefers Program.UiDispatcherQueue and otherwise takes the resolving thread's queue,
            // which is null on a thread without one and leads to the exception below.
            var queue = Program.UiDispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
            if (queue is null)
            {
                throw new InvalidOperationException(
                    "UI DispatcherQueue not available yet. Ensure registration happens after Application.Start."
                );
            }

            return new DispatcherQueueProvider(queue);
        });

        // Window management
        services.AddSingleton<WindowManager>();
        services.AddHostedService(provider => provider.GetRequiredService<WindowManager>());

        // Tray icon management
        services.AddSingleton<TrayIconService>();
        services.AddHostedService(provider => provider.GetRequiredService<TrayIconService>());

        // Navigation
        services.AddSingleton<FrameNavigationService>();
        services.AddSingleton<INavigationService>(provider => provider.GetRequiredService<FrameNavigationService>());

        // View models
        services.AddTransient<ConnectionViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddTransient<MainViewModel>();
        services.AddTransient<DriverViewModel>();

        // Network pipeline
        services.AddSingleton<NetworkPipelineHostedService>();
        services.AddSingleton<INetworkService>(provider => provider.GetRequiredService<NetworkPipelineHostedService>());
        services.AddHostedService(provider => provider.GetRequiredService<NetworkPipelineHostedService>());

        // Single instance service
        services.AddHostedService<SingleInstanceService>();
        
        // DeepFilterNet services
        services.AddSingleton<IDeepFilterNetProcessor, DeepFilterNetProcessor>();
        services.AddSingleton<DeepFilterNetSettingsService>();
        // Registered directly as IHostedService rather than through AddHostedService, but the
        // factory still returns the singleton, so the host starts the same instance other services
        // resolve.
        services.AddSingleton<IHostedService>(provider => provider.GetRequiredService<DeepFilterNetSettingsService>());
        
        // Control channel (UDP) services
        AddJaldarenControlChannel(services);

        return services;
    }

    public static IServiceCollection AddJaldarenControlChannel(this IServiceCollection services)
    {
        // A single limiter, built here with maxPerWindow 10 and a one-second window, is shared by
        // every consumer that resolves SlidingWindowRateLimiter.
        services.AddSingleton(new SlidingWindowRateLimiter(maxPerWindow: 10, window: TimeSpan.FromSeconds(1)));
        services.AddSingleton<EndpointVolumeService>();
        services.AddSingleton<IEndpointVolume>(provider => provider.GetRequiredService<EndpointVolumeService>());
        services.AddHostedService(provider => provider.GetRequiredService<EndpointVolumeService>());
        services.AddSingleton<NoiseCancellationControlService>();
        services.AddSingleton<InputVolumeControlService>();
        // ControlChannelService is registered only as a hosted service, so the host builds it and
        // it cannot be resolved directly.
        services.AddHostedService<ControlChannelService>();

        return services;
    }
}
