using Jaldaren.Client;
using Jaldaren.Client.Services;
using Jaldaren.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Jaldaren.Tests.Start;

public sealed class ProgramCompositionTests
{
    /// <summary>
    /// Builds the host as Program does, validating every constructor graph, and resolves every
    /// registration but the UI thread's queue and what takes it: those need the Windows App SDK
    /// runtime, which Linux lacks (touching it leaves a WinRT finalizer that brings the process down).
    /// </summary>
    [Fact]
    public void Every_registration_resolves()
    {
        IServiceCollection? services = null;
        using var host = Program.CreateHostBuilder([])
            .ConfigureServices(s => services = s)
            .UseDefaultServiceProvider(o => { o.ValidateOnBuild = true; o.ValidateScopes = true; })
            .Build();

        var needsUiQueue = services!.Where(d => d.ServiceType == typeof(IDispatcherQueueProvider) ||
                d.ImplementationType?.GetConstructors().Any(c => c.GetParameters()
                    .Any(p => p.ParameterType == typeof(IDispatcherQueueProvider))) == true)
            .Select(d => d.ServiceType).ToHashSet();
        var failures = new List<string>();
        foreach (var type in services!.Select(d => d.ServiceType)
                     .Where(t => !t.ContainsGenericParameters && !needsUiQueue.Contains(t)).Distinct())
        {
            try { host.Services.GetServices(type).ToList(); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.Message}"); }
        }

        Assert.Empty(failures);
        Assert.Equal(3, needsUiQueue.Count);
        Assert.IsType<DriverService>(host.Services.GetRequiredService<IDriverService>());
        Assert.Same(host.Services.GetRequiredService<INetworkService>(),
            host.Services.GetServices<IHostedService>().OfType<Client.Network.NetworkPipelineHostedService>().Single());
        Assert.Same(host.Services.GetRequiredService<IStatusStreamProvider>(),
            host.Services.GetServices<IHostedService>().OfType<StatusStreamService>().Single());
    }

    [Fact]
    public void No_driver_switch_replaces_the_driver_services()
    {
        using var host = Program.CreateHostBuilder(["--no-driver"]).Build();

        Assert.IsType<NoOpDriverService>(host.Services.GetRequiredService<IDriverService>());
        Assert.IsType<NoOpDriverManager>(host.Services.GetRequiredService<IDriverManager>());
    }
}
