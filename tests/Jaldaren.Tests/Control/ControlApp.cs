/*
 * Builds the host from Program's own builder in no-driver mode, then adds registrations for the
 * settings service, the endpoint volume service and, when given, the network service. Because
 * these come after Program's, resolving a single service returns them instead. The channel service
 * is created outside the container, so this class owns it. Callers either dispatch to it directly
 * or start the selected services and a streaming phone. Disposal stops the stream, then the
 * channel, the phone and the host, and deletes the temp folder last.
 */
using System.Net;
using Jaldaren.Client;
using Jaldaren.Client.Network;
using Jaldaren.Client.Services;
using Jaldaren.Core.Audio;
using Jaldaren.Core.Services;
using Jaldaren.Phone;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Tests.Control;

/// <summary>
/// The program's host as Program composes it in no-driver mode, with the settings file in a temp
/// folder, a capture endpoint stand-in and, for the rule tests, a stand-in network.
/// </summary>
internal sealed class ControlApp : IAsyncDisposable
{
    private readonly IHost _host;
    private readonly CancellationTokenSource _streaming = new();
    private Task _stream = Task.CompletedTask;

    public ControlApp(IAudioEndpointVolume endpoint, INetworkService? network = null)
    {
        _host = Program.CreateHostBuilder(["--no-driver"]).ConfigureServices(services =>
        {
            // SettingsDirectory is already set here, because its property initializer runs before
            // the constructor body that builds the host.
            services.AddSingleton(sp => ActivatorUtilities.CreateInstance<DeepFilterNetSettingsService>(sp, SettingsDirectory));
            services.AddSingleton(sp => new EndpointVolumeService(sp.GetRequiredService<ILogger<EndpointVolumeService>>(), () => endpoint));
            if (network != null)
                services.AddSingleton(network);
        }).Build();
        Channel = ActivatorUtilities.CreateInstance<ControlChannelService>(_host.Services);
    }

    public string SettingsDirectory { get; } = Directory.CreateTempSubdirectory("jaldaren-control-").FullName;
    public ControlChannelService Channel { get; }
    public PhoneSimulator? Phone { get; private set; }
    public DeepFilterNetSettingsService Settings => Get<DeepFilterNetSettingsService>();
    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    /// <summary>Starts what the host starts for these jobs, then a phone that streams until disposal.</summary>
    public async Task StartWithPhoneAsync()
    {
        await Settings.StartAsync(default);
        await Get<EndpointVolumeService>().StartAsync(default);
        await Get<NetworkPipelineHostedService>().StartListeningAsync();
        await Channel.StartAsync(default);

        Phone = new PhoneSimulator(IPAddress.Loopback);
        Phone.Start();
        // Plays 30 s of 440 Hz, paced, so the stream keeps flowing until DisposeAsync cancels it.
        _stream = Phone.StreamAsync(PhoneSimulator.Tone(440, 30), paced: true, _streaming.Token);
        Assert.NotNull(await Phone.WaitForPacketAsync(p => p.PairingToken.Length > 0, TimeSpan.FromSeconds(10)));
    }

    public async ValueTask DisposeAsync()
    {
        _streaming.Cancel();
        // Only cancellation is swallowed; any other fault of the stream surfaces from disposal.
        try { await _stream; } catch (OperationCanceledException) { }
        await Channel.StopAsync(default);
        Channel.Dispose();
        Phone?.Dispose();
        await ((IAsyncDisposable)_host).DisposeAsync();
        Directory.Delete(SettingsDirectory, recursive: true);
    }
}
