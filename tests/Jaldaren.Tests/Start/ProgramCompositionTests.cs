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
    /// registration. Only what needs the UI thread's queue (the Windows App SDK runtime) cannot be
    /// made on Linux.
    /// </summary>
    [Fact]
    public void Every_registration_resolves()
    {
        IServiceCollection? services = null;
        using var host = Program.CreateHostBuilder([])
            .ConfigureServices(s => services = s)
            .UseDefaultServiceProvider(o => { o.ValidateOnBuild = true; o.ValidateScopes = true; })
            .Build();

        var failures = new Dictionary<Type, Exception>();
        foreach (var type in services!.Select(d => d.ServiceType).Where(t => !t.ContainsGenericParameters).Distinct())
        {
            try { host.Services.GetServices(type).ToList(); }
            catch (Exception ex) { failures[type] = ex; }
        }

        Assert.Contains(typeof(IDispatcherQueueProvider), failures.Keys);
        Assert.All(failures.Values, ex => Assert.IsType<DllNotFoundException>(ex));
        Assert.IsType<DriverService>(host.Services.GetRequiredService<IDriverService>());
        Assert.Same(host.Services.GetRequiredService<INetworkService>(),
            host.Services.GetServices<IHostedService>().OfType<Client.Network.NetworkPipelineHostedService>().Single());
    }

    [Fact]
    public void No_driver_switch_replaces_the_driver_services()
    {
        using var host = Program.CreateHostBuilder(["--no-driver"]).Build();

        Assert.IsType<NoOpDriverService>(host.Services.GetRequiredService<IDriverService>());
        Assert.IsType<NoOpDriverManager>(host.Services.GetRequiredService<IDriverManager>());
    }
}
