using System.Net;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Services;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.Phone;
using Jaldaren.Tests.Core;

namespace Jaldaren.Tests.Control;

/// <summary>
/// The rules the control jobs rest on, through ControlChannelService.Dispatch into the services the
/// host composes, with the pipeline's connection played by <see cref="StandInNetwork"/>.
/// </summary>
public sealed class ControlRuleTests : IAsyncDisposable
{
    private const string Token = "token-a";
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private readonly StandInNetwork _network = new();
    private readonly CaptureEndpoint _endpoint = new(maxDb: 0);
    private readonly ControlApp _app;
    /// <summary>
    /// Advanced by one second on each Send that gives no time; an explicit time leaves it
    /// untouched.
    /// </summary>
    private DateTime _now = T0;

    public ControlRuleTests() => _app = new ControlApp(_endpoint, _network);

    private DeepFilterNetSettings Settings => _app.Settings.CurrentSettings;
    private byte? Volume => _app.Get<IEndpointVolume>().TryGetVolumePercent();

    private static byte[] Nc(uint id, string token = Token, bool? enabled = null, byte? preset = null)
        => PhoneSimulator.BuildNcControl(id, token, enabled, model: null, preset);

    private static byte[] Vol(uint id, byte? percent, string token = Token)
        => PhoneSimulator.BuildVolumeControl(id, token, percent);

    /// <summary>Dispatches as the receive loop does; each send falls in a fresh rate window unless given one.</summary>
    private void Send(byte[] datagram, DateTime? now = null, string from = "127.0.0.1")
        => _app.Channel.Dispatch(datagram, datagram.Length, IPAddress.Parse(from), now ?? (_now = _now.AddSeconds(1)));

    [Fact]
    public void RequestsWithAWrongTokenOrSourceOrNoLiveConnection_AreDropped_WithoutUsingThePhonesQuota()
    {
        // Forty refused requests fall in the same second as the paired phone's later ones, so if
        // any counted against the quota, those later sends would be refused.
        for (int i = 0; i < 10; i++)
        {
            Send(Nc(1, "token-b", enabled: false), T0);
            Send(Nc(1, enabled: false), T0, from: "127.0.0.2");
            Send(Vol(1, 20, "token-b"), T0);
            Send(Vol(1, 20), T0, from: "127.0.0.2");
        }
        _network.Streaming = false;
        _network.Connection!.LastPacketTime = DateTime.UtcNow.AddSeconds(-2);
        Send(Nc(1, enabled: false), T0);
        Send(Vol(1, 20), T0);
        _network.Connection = null;
        Send(Nc(1, enabled: false), T0);
        _network.Streaming = true;
        _network.Connection = new ConnectionInfo { IpAddress = "127.0.0.1", PairingToken = null };
        Send(Vol(1, 20), T0);

        Assert.Equal(0, _network.Feedbacks);
        Assert.True(Settings.Enabled);
        // The endpoint stays at its starting -42 dB.
        Assert.Equal(-42f, _endpoint.LevelDb);

        // The paired phone still gets through within the same second.
        _network.Connection = new ConnectionInfo { IpAddress = "127.0.0.1", PairingToken = Token };
        Send(Nc(1, enabled: false), T0);
        Send(Vol(1, 20), T0);
        Assert.Equal(2, _network.Feedbacks);
        Assert.False(Settings.Enabled);
        Assert.Equal((byte)20, Volume);
    }

    [Fact]
    public void BothServicesShareOneQuotaOfTenRequestsPerSecond()
    {
        // Five NC and five volume requests at T0 fill the shared quota; the last volume applied is
        // 10 × 5 = 50.
        for (uint id = 1; id <= 5; id++)
        {
            Send(Nc(id, preset: (byte)(id % 4)), T0);
            Send(Vol(id, (byte)(10 * id)), T0);
        }
        // 999 ms after T0 is still the same one-second window, so this eleventh request is
        // refused.
        Send(Vol(6, 90), T0.AddMilliseconds(999));
        Assert.Equal(10, _network.Feedbacks);
        Assert.Equal((byte)50, Volume);

        // The refused request was not recorded, so it applies once a new second begins.
        Send(Vol(6, 90), T0.AddSeconds(1));
        Assert.Equal(11, _network.Feedbacks);
        Assert.Equal((byte)90, Volume);
    }

    [Fact]
    public async Task ARepeatOfTheLastRequest_IsReacknowledged_NotReapplied()
    {
        // Id 5 is applied for both services, then the state is changed outside the protocol: NC is
        // enabled again and the endpoint is set to 0.9, read back as 90 %.
        Send(Nc(5, enabled: false));
        Send(Vol(5, 40));
        await _app.Settings.SetEnabledAsync(true);
        _endpoint.SetExternally(0.9f);

        Send(Nc(5, enabled: false));
        // Both repeats are acknowledged, giving four feedbacks. NC still stays enabled, and the
        // tail reports id 5 with the current 90 %, not 40.
        Send(Vol(5, 40));

        Assert.Equal(4, _network.Feedbacks);
        Assert.True(Settings.Enabled);
        Assert.Equal((5u, (byte)90), _app.Get<InputVolumeControlService>().TailFor(Token));
    }

    [Fact]
    public void OlderOrConflictingRequestIds_AreIgnored_UntilANewPairingStartsItsOwnOrder()
    {
        var nc = _app.Get<NoiseCancellationControlService>();
        // Per service the first id applies. A lower id, or the same id with different values, is
        // dropped without feedback, unlike an exact repeat.
        Send(Nc(5, preset: 2));
        Send(Nc(4, preset: 3));
        Send(Nc(5, preset: 0));
        Send(Vol(3, 30));
        Send(Vol(2, 20));
        Send(Vol(3, 60));

        Assert.Equal(2, _network.Feedbacks);
        Assert.Equal((5u, (byte)2), (nc.Current.RequestIdEcho, nc.Current.Preset));
        Assert.Equal((byte)30, Volume);

        // Switching the connection to another token resets the echoed id to 0, so id 1 is accepted
        // although it is below 5.
        _network.Connection = new ConnectionInfo { IpAddress = "127.0.0.1", PairingToken = "token-b" };
        Assert.Equal(0u, nc.Current.RequestIdEcho);
        Send(Nc(1, "token-b", preset: 0));
        Assert.Equal((1u, (byte)0), (nc.Current.RequestIdEcho, nc.Current.Preset));
    }

    [Fact]
    public void MalformedDatagrams_AreDropped()
    {
        // Built with model 0 given, unlike the Nc helper, which passes null.
        var nc = PhoneSimulator.BuildNcControl(1, Token, enabled: false, model: 0, preset: 0);
        var vol = Vol(1, 20);
        // Works on a clone so nc and vol stay intact for the final two sends.
        byte[] With(byte[] datagram, int index, byte value)
        {
            var copy = (byte[])datagram.Clone();
            copy[index] = value;
            return copy;
        }

        // Each entry changes one byte, cuts or adds a byte, uses request id 0, or carries a
        // 41-character token.
        byte[][] malformed =
        [
            nc[..3], With(nc, 0, 3), With(nc, 0, 2), With(nc, 4, 2), Nc(0, enabled: false),
            With(nc, 9, 0), With(nc, 9, 0x08), With(nc, 10, 2), With(nc, 11, 2), With(nc, 12, 4),
            [.. nc, 0], nc[..^1], Nc(1, new string('x', 41), enabled: false),
            With(vol, 4, 0), Vol(0, 20), With(vol, 9, 0x02), With(vol, 10, 101), vol[..^1], [.. vol, 0],
        ];
        foreach (var datagram in malformed)
            Send(datagram);

        Assert.Equal(0, _network.Feedbacks);
        Assert.Equal(new DeepFilterNetSettings(), Settings);
        Assert.Equal(-42f, _endpoint.LevelDb);

        // The untouched datagrams then get through, so the drops came from their form and not from
        // quota or state.
        Send(nc);
        Send(vol);
        Assert.Equal(2, _network.Feedbacks);
    }

    /// <summary>
    /// xUnit disposes each test's instance, and with it the app and its temp folder.
    /// </summary>
    public ValueTask DisposeAsync() => _app.DisposeAsync();

    /// <summary>The pipeline's side: the current connection, live while <see cref="Streaming"/>, and feedback sends.</summary>
    private sealed class StandInNetwork : INetworkService
    {
        public ConnectionInfo? Connection { get; set; } = new() { IpAddress = "127.0.0.1", PairingToken = Token };
        public bool Streaming { get; set; } = true;
        public int Feedbacks { get; private set; }

        /// <summary>
        /// While Streaming is set, each read marks the connection as just heard from, which keeps
        /// it live for the services.
        /// </summary>
        public ConnectionInfo? CurrentConnection
        {
            get
            {
                if (Streaming && Connection != null)
                    Connection.LastPacketTime = DateTime.UtcNow;
                return Connection;
            }
        }

        public Task SendStatusFeedbackNowAsync()
        {
            Feedbacks++;
            return Task.CompletedTask;
        }

        public bool IsListening => true;
        public event EventHandler<AudioDataReceivedEventArgs>? AudioDataReceived { add { } remove { } }
        public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged { add { } remove { } }
        public Task<bool> StartAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task StopAsync() => Task.CompletedTask;
        public Task<bool> StartListeningAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task StopListeningAsync() => Task.CompletedTask;
    }
}
