/*
 * Builds the application's own host with a fixed driver status and a temporary settings folder,
 * then runs three connection-page flows against it. A simulated phone streaming over loopback must
 * appear as Connected states with rising counters, and as Stopped once the listener stops. The
 * view model's Connect and Disconnect commands are checked, and so are the status texts for an
 * active driver, a missing one and a failed lookup. State that is published asynchronously is
 * polled with a 10 s limit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using Jaldaren.Client;
using Jaldaren.Client.Network;
using Jaldaren.Client.Services;
using Jaldaren.Client.ViewModels;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.Phone;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Pages;

/// <summary>
/// Returns the same snapshot on every read; null plays the failed lookup.
/// </summary>
internal sealed class FixedProbe(DriverStatusSnapshot? snapshot) : IDriverStatusProbe
{
    public DriverStatusSnapshot? Read() => snapshot;
}

/// <summary>The program's own host (Program.CreateHostBuilder), with the registry probe and the settings folder set.</summary>
internal static class PagesHost
{
    public static readonly DriverStatusSnapshot Active = new(true, "JaldarenDriver v1.0.0.1", true, false);

    public static IHost Build(DriverStatusSnapshot? driver, params string[] args) =>
        Program.CreateHostBuilder(args).ConfigureServices(services =>
        {
            // These are registered after the program's own services, so they are the ones
            // GetRequiredService resolves.
            services.AddSingleton<IDriverStatusProbe>(new FixedProbe(driver));
            services.AddSingleton(provider => ActivatorUtilities.CreateInstance<DeepFilterNetSettingsService>(
                provider, Path.Combine(Path.GetTempPath(), "jaldaren-pages")));
        }).Build();

    public static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        // Polls every 20 ms until the probe returns a value, failing the test after 10 s.
        for (var clock = Stopwatch.StartNew(); ; await Task.Delay(20))
        {
            if (probe() is { } found) return found;
            Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
        }
    }

    /// <summary>The view model as the connection page gets it, minus the UI thread's queue.</summary>
    public static ConnectionViewModel ViewModel(IServiceProvider services) => new(
        services.GetRequiredService<IConnectionController>(), services.GetRequiredService<IStatusAggregator>(),
        null!, NullLogger<ConnectionViewModel>.Instance);
}

/// <summary>
/// Tests in one xUnit collection run one at a time, which keeps the ones that bind the listener's
/// fixed ports apart.
/// </summary>
[Collection("FixedPorts")]
public sealed class ConnectionTests
{
    [Fact]
    public async Task StreamingPhoneIsPublishedAsConnectedWithGrowingPacketCounts_StoppingTheListenerGivesStopped()
    {
        using var host = PagesHost.Build(PagesHost.Active);
        var services = host.Services;
        // The driver manager is initialized first so the published states reflect the active
        // driver.
        await services.GetRequiredService<IDriverManager>().InitializeAsync();
        var pipeline = services.GetRequiredService<NetworkPipelineHostedService>();
        var status = services.GetRequiredService<StatusStreamService>();
        var aggregator = services.GetRequiredService<StatusAggregator>();
        var states = new ConcurrentQueue<ConnectionState>();
        // Subscribed before the services start so no state is missed; the concurrent queue takes
        // events raised off the test thread.
        aggregator.StatusChanged += (_, state) => states.Enqueue(state);
        await status.StartAsync(default);
        await aggregator.StartAsync(default);

        Assert.True(await pipeline.StartListeningAsync());
        using var phone = new PhoneSimulator(IPAddress.Loopback);
        // Not awaited yet, so states can be read while packets still arrive.
        var streaming = phone.StreamAsync(PhoneSimulator.Tone(440, 4));
        var first = await PagesHost.Until(() => states.FirstOrDefault(s => s.IsConnected));
        var later = await PagesHost.Until(() => states.FirstOrDefault(s => s.IsConnected && s.PacketsReceived > first.PacketsReceived));
        Assert.Equal(("Connected", ConnectionStatusState.Connected, "127.0.0.1"), (first.StatusText, first.StatusState, first.Ip));
        Assert.True(later.BytesReceived > first.BytesReceived);
        await streaming;

        await pipeline.StopListeningAsync();
        // Older states are dropped so the Stopped state found must come after the stop.
        states.Clear();
        var stopped = await PagesHost.Until(() => states.FirstOrDefault(s => s.StatusText == "Stopped"));
        Assert.False(stopped.IsConnected || stopped.IsListening);
        await aggregator.StopAsync(default);
        await status.StopAsync(default);
    }

    [Fact]
    public async Task ConnectConnectsTheDriverDeviceThenStartsTheListener_DisconnectStopsOnlyTheListener()
    {
        using var host = PagesHost.Build(PagesHost.Active);
        var services = host.Services;
        var driver = services.GetRequiredService<IDriverService>();
        var network = services.GetRequiredService<INetworkService>();
        using var viewModel = PagesHost.ViewModel(services);

        await viewModel.ConnectCommand.ExecuteAsync(null);
        Assert.True(driver.IsConnected && network.IsListening);
        Assert.False(viewModel.IsConnecting);

        await viewModel.DisconnectCommand.ExecuteAsync(null);
        Assert.False(network.IsListening);
        // Disconnect leaves the driver device connected, so it is disconnected here by hand.
        Assert.True(driver.IsConnected);
        await driver.DisconnectAsync();
    }

    [Fact]
    public async Task DriverStatesShowTheirTexts()
    {
        // Builds a fresh host per snapshot and hands the first published state, taken within 5 s,
        // to a new view model.
        async Task<(string, string, bool)> Show(DriverStatusSnapshot? driver)
        {
            using var host = PagesHost.Build(driver);
            var services = host.Services;
            await services.GetRequiredService<IDriverManager>().InitializeAsync();
            var status = services.GetRequiredService<StatusStreamService>();
            await status.StartAsync(default);
            using var cancel = new CancellationTokenSource(5000);
            var state = await status.GetStatusStreamAsync(cancel.Token).FirstAsync(cancel.Token);
            await status.StopAsync(default);
            using var viewModel = PagesHost.ViewModel(services);
            viewModel.State = state;
            return (state.StatusText, viewModel.DriverStatusText, viewModel.IsDriverProblem);
        }

        // An active driver with no listener reads as Stopped.
        Assert.Equal(("Stopped", "Installed and Active", false), await Show(PagesHost.Active));
        Assert.Equal(("Driver Not Installed", "Not Installed", true), await Show(new(false, null, false, false)));
        // A failed status lookup is an error, not "not installed".
        Assert.Equal(("Driver Error", "Error", true), await Show(null));
    }
}
