/*
 * Turns events and periodic polls from a network service and a driver manager into three async
 * streams: a combined connection state, the driver status and the current connection. ExecuteAsync
 * subscribes the event handlers and polls until stopped, then unsubscribes and completes the
 * channels, which ends any reader's loop. Each push builds a ConnectionState snapshot, stores it
 * under a lock as the latest state, passes it to an IStatusAggregator if one is registered and
 * writes it to a one-slot channel. Every channel keeps only its newest item, so a slow reader gets
 * the latest value rather than a backlog. Audio-packet events are throttled to one push per
 * second.
 */
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Jaldaren.Client.Services;

/// <summary>
/// Background service that monitors connection and driver status.
/// </summary>
public sealed class StatusStreamService : BackgroundService, IStatusStreamProvider
{
    private readonly INetworkService _networkService;
    private readonly IDriverManager _driverManager;
    private readonly ILogger<StatusStreamService> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly Channel<ConnectionState> _statusChannel;
    private readonly Channel<DriverStatus> _driverStatusChannel;
    private readonly Channel<ConnectionInfo?> _connectionChannel;
    private readonly object _stateLock = new();

    // Throttle audio packet status updates to avoid flooding the UI with ~100/sec updates.
    // Connection/driver state changes always cause an immediate push.
    private const long AudioPushIntervalMs = 1000;
    /// <summary>
    /// Environment.TickCount64 value of the last audio-triggered push; starting at 0 means the
    /// first audio event after the machine has been up over a second is not throttled.
    /// </summary>
    private long _lastAudioPushTick;

    /// <summary>
    /// Stays null until the first PushCurrentStateAsync completes, which is why
    /// GetStatusStreamAsync checks for null before yielding it.
    /// </summary>
    private ConnectionState _currentState = null!;

    public StatusStreamService(
        INetworkService networkService,
        IDriverManager driverManager,
        ILogger<StatusStreamService> logger,
        IServiceProvider serviceProvider)
    {
        _networkService = networkService;
        _driverManager = driverManager;
        _logger = logger;
        _serviceProvider = serviceProvider;

        // One slot with DropOldest means a write into a full channel discards the unread item
        // instead of waiting, so WriteAsync on these channels does not block event handlers. The
        // same options object configures all three channels. With several readers, each item goes
        // to only one of them.
        var channelOptions = new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false
        };

        _statusChannel = Channel.CreateBounded<ConnectionState>(channelOptions);
        _driverStatusChannel = Channel.CreateBounded<DriverStatus>(channelOptions);
        _connectionChannel = Channel.CreateBounded<ConnectionInfo?>(channelOptions);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Status stream service starting");

        // Subscribe to network service events
        _networkService.ConnectionStatusChanged += OnConnectionStatusChanged;
        _networkService.AudioDataReceived += OnAudioDataReceived;
        _driverManager.StatusChanged += OnDriverStatusChanged;

        try
        {
            _logger.LogDebug("Starting status polling task");

            // A cancellation during this delay throws OperationCanceledException, which the catch
            // below treats as a normal stop.
            await Task.Delay(100, stoppingToken);

            await Task.Run(async () =>
            {
                _logger.LogDebug("Polling task started");

                // Rapid polling during startup
                for (var i = 0; i < 10 && !stoppingToken.IsCancellationRequested; i++)
                {
                    // Ten polls 500 ms apart cover roughly the first five seconds after start,
                    // before the loop below slows to one poll every two seconds.
                    _logger.LogTrace("Rapid poll {Index}/10", i + 1);
                    await PushCurrentStateAsync(stoppingToken);
                    await Task.Delay(500, stoppingToken);
                }

                // Periodic status updates
                _logger.LogDebug("Switching to normal polling");
                while (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogTrace("Normal status poll");
                    await PushCurrentStateAsync(stoppingToken);
                    // Cancellation normally surfaces here as OperationCanceledException rather
                    // than through the while condition.
                    await Task.Delay(2000, stoppingToken); // Poll every 2 seconds
                }
            }, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Status stream service cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in status stream service");
        }
        finally
        {
            // Unsubscribe from events
            _networkService.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _networkService.AudioDataReceived -= OnAudioDataReceived;
            _driverManager.StatusChanged -= OnDriverStatusChanged;

            // Complete channels
            _statusChannel.Writer.TryComplete();
            // Completing the writers lets ReadAllAsync in the three stream methods finish after
            // any buffered item, ending consumers' await foreach loops; TryComplete returns false
            // instead of throwing if a writer is already complete.
            _driverStatusChannel.Writer.TryComplete();
            _connectionChannel.Writer.TryComplete();

            _logger.LogInformation("Status stream service stopped");
        }
    }

    /// <summary>
    /// Gets an async enumerable stream of connection status updates.
    /// </summary>
    public async IAsyncEnumerable<ConnectionState> GetStatusStreamAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("GetStatusStreamAsync called");

        // Always yield the current state if available
        ConnectionState? currentState;
        // The lock pairs with the one in PushCurrentStateAsync so the reference read here is the
        // latest one written there.
        lock (_stateLock)
        {
            currentState = _currentState;
        }

        if (currentState is not null)
        {
            _logger.LogDebug("Yielding current state: {StatusText}", currentState.StatusText);
            yield return currentState;
        }
        else
        {
            _logger.LogDebug("No current state available yet");
        }

        _logger.LogDebug("Starting to read from channel");
        // Because a push also writes the channel, the state yielded above may be yielded again
        // here if it is still unread in the slot.
        await foreach (var state in _statusChannel.Reader.ReadAllAsync(cancellationToken))
        {
            _logger.LogTrace("Read state from channel: {StatusText}", state.StatusText);
            yield return state;
        }

        _logger.LogDebug("Channel reading completed");
    }

    /// <summary>
    /// Gets an async enumerable stream of driver status updates.
    /// </summary>
    public async IAsyncEnumerable<DriverStatus> GetDriverStatusStreamAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Always yield the current status first
        yield return _driverManager.Status;

        // The value yielded first comes straight from the driver manager, so it can duplicate the
        // next channel item.
        await foreach (var status in _driverStatusChannel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return status;
        }
    }

    /// <summary>
    /// Gets an async enumerable stream of connection updates.
    /// </summary>
    public async IAsyncEnumerable<ConnectionInfo?> GetConnectionStreamAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Always yield the current connection first
        yield return _networkService.CurrentConnection;

        await foreach (var connection in _connectionChannel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return connection;
        }
    }

    /// <summary>
    /// The try/catch is needed because an exception escaping an async void handler cannot be
    /// observed by the event raiser.
    /// </summary>
    private async void OnConnectionStatusChanged(object? sender, ConnectionStatusChangedEventArgs e)
    {
        try
        {
            await PushConnectionUpdateAsync(e.Connection);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling connection status change");
        }
    }

    private async void OnAudioDataReceived(object? sender, AudioDataReceivedEventArgs e)
    {
        try
        {
            // Only push updates if we're actually connected — skip work when there's no active session.
            var connection = _networkService.CurrentConnection;
            if (connection is null || !connection.IsConnected)
                return;

            // Throttle: only push at most once per second to avoid overwhelming the UI thread.
            // The UI will still receive packet counter updates roughly once per second while streaming.
            var now = Environment.TickCount64;
            // Example: last push at tick 5000; an event at 5600 gives 600 < 1000 and is skipped,
            // while one at 6000 gives 1000 and pushes.
            if (now - _lastAudioPushTick < AudioPushIntervalMs)
                return;

            _lastAudioPushTick = now;
            await PushConnectionUpdateAsync(connection);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling audio data received");
        }
    }

    private async void OnDriverStatusChanged(object? sender, DriverStatusChangedEventArgs e)
    {
        // The driver status goes to its own channel first, then a full state is rebuilt so the
        // combined stream reflects the change too.
        try
        {
            // Update driver status channel
            await _driverStatusChannel.Writer.WriteAsync(e.NewStatus);

            // Push complete status update
            await PushCurrentStateAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling driver status change");
        }
    }

    /// <summary>
    /// Shared by the connection-change and audio handlers: publishes the connection itself, then a
    /// full recomputed state.
    /// </summary>
    private async Task PushConnectionUpdateAsync(ConnectionInfo? connection)
    {
        // Update connection channel
        await _connectionChannel.Writer.WriteAsync(connection);

        // Push complete status update
        await PushCurrentStateAsync();
    }

    private async Task PushCurrentStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogTrace("PushCurrentStateAsync called");

            // Get current state
            var connection = _networkService.CurrentConnection;
            // Connected requires listening as well, so a connection object still marked connected
            // after listening stops counts as not connected.
            var isConnected = _networkService.IsListening && connection is not null && connection.IsConnected;
            var isListening = _networkService.IsListening;
            var driverStatus = _driverManager.Status;
            // The driver is queried on every push, including each audio-triggered one.
            var isDriverRunning = await _driverManager.IsRunningAsync(cancellationToken);

            _logger.LogTrace("State: Connected={Connected}, Listening={Listening}, DriverStatus={DriverStatus}, DriverRunning={DriverRunning}",
                isConnected, isListening, driverStatus, isDriverRunning);

            // Get driver version if running
            string? driverVersion = null;
            if (isDriverRunning)
            {
                try
                {
                    // A failure here is only logged; driverVersion stays null and the state
                    // reports "Unknown".
                    var version = await _driverManager.GetVersionAsync(cancellationToken);
                    driverVersion = version?.ToString();
                }
                catch (Exception versionEx)
                {
                    _logger.LogWarning(versionEx, "Failed to get driver version");
                }
            }

            // Create connection state
            var state = CreateConnectionState(isConnected, connection, isListening, driverStatus, isDriverRunning, driverVersion);
            _logger.LogTrace("Created state: StatusText={StatusText}, StatusState={StatusState}", state.StatusText, state.StatusState);

            lock (_stateLock)
            {
                _currentState = state;
            }

            // Update aggregator directly to ensure UI updates
            var aggregator = _serviceProvider.GetService(typeof(IStatusAggregator)) as IStatusAggregator;
            // The aggregator is resolved on every push and may be absent; it is updated before the
            // channel write, and TryWrite on the one-slot channel only fails once the channel has
            // been completed.
            if (aggregator is not null)
            {
                _logger.LogTrace("Updating aggregator directly");
                aggregator.Update(state);
            }

            // Also try to write to the channel
            _statusChannel.Writer.TryWrite(state);
            _logger.LogTrace("State update completed");
        }
        catch (Exception ex)
        {
            // Any failure, including from driver queries, is logged and swallowed, so one bad poll
            // does not end the polling loop in ExecuteAsync.
            _logger.LogError(ex, "Error pushing current state");
        }
    }

    /// <summary>
    /// Precedence is Checking, then connected, then listening, then driver Error or NotInstalled,
    /// then Ready. Example: driver NotInstalled while listening gives Listening with "Waiting for
    /// Connection (Driver Not Installed)", while the same driver status without listening gives
    /// Error with "Driver Not Installed".
    /// </summary>
    private ConnectionState CreateConnectionState(
        bool isConnected,
        ConnectionInfo? connectionInfo,
        bool isListening,
        DriverStatus driverStatus,
        bool isDriverRunning,
        string? driverVersion)
    {
        ConnectionStatusState statusState;
        string statusText;

        // Determine connection state based on driver and network status
        if (driverStatus == DriverStatus.Checking)
        {
            // Initial state while checking
            statusState = ConnectionStatusState.Initializing;
            statusText = "Checking...";
        }
        else if (isConnected)
        {
            // Connected state takes precedence regardless of driver status
            statusState = ConnectionStatusState.Connected;
            statusText = "Connected";
        }
        else if (isListening)
        {
            // Actively listening for incoming Android connections
            statusState = ConnectionStatusState.Listening;
            statusText = "Waiting for Connection";
            if (driverStatus == DriverStatus.NotInstalled)
            {
                statusText = "Waiting for Connection (Driver Not Installed)";
            }
            else if (driverStatus == DriverStatus.Error)
            {
                statusText = "Waiting for Connection (Driver Error)";
            }
        }
        else if (driverStatus == DriverStatus.Error || driverStatus == DriverStatus.NotInstalled)
        {
            // Blocking issue: Driver not ready and not listening
            statusState = ConnectionStatusState.Error;
            statusText = driverStatus == DriverStatus.NotInstalled ? "Driver Not Installed" : "Driver Error";
        }
        else
        {
            // Standby state: Neither listening nor in error, but no blocking issue found.
            statusState = ConnectionStatusState.Ready;
            statusText = "Stopped";
        }

        // Calculate signal strength based on packets if connected
        double signalStrength = 0;
        long packetsReceived = 0;
        long bytesReceived = 0;
        var deviceName = "No device connected";

        if (connectionInfo is not null)
        {
            packetsReceived = connectionInfo.LastPacketNumber;
            bytesReceived = connectionInfo.TotalBytesReceived;
            // Signal strength is the share of packets not missed. Example: LastPacketNumber 95 and
            // PacketsMissed 5 give 100 total and (100 - 5) / 100 * 100 = 95; with no packets
            // counted it reports 100.
            var totalPackets = connectionInfo.LastPacketNumber + connectionInfo.PacketsMissed;
            signalStrength = totalPackets > 0
                ? (double)(totalPackets - connectionInfo.PacketsMissed) / totalPackets * 100
                : 100;
            // A null or empty device name on a present connection falls back to a generic label;
            // with no connection the "No device connected" default stays.
            deviceName = !string.IsNullOrEmpty(connectionInfo.DeviceName)
                ? connectionInfo.DeviceName
                : "Android Device";
        }

        // IsInitialized turns true once the driver check finishes; IsStartupComplete is true when
        // listening or when the driver is in Error, so a NotInstalled driver without listening
        // does not count as started.
        return new ConnectionState
        {
            IsConnected = isConnected,
            ConnectionInfo = connectionInfo,
            Ip = connectionInfo?.IpAddress ?? "-",
            StatusText = statusText,
            StatusState = statusState,
            IsListening = isListening,
            DriverStatus = driverStatus,
            IsDriverRunning = isDriverRunning,
            DriverVersion = driverVersion ?? "Unknown",
            IsInitialized = driverStatus != DriverStatus.Checking,
            IsStartupComplete = isListening || driverStatus == DriverStatus.Error,
            SignalStrength = signalStrength,
            DeviceName = deviceName,
            PacketsReceived = packetsReceived,
            BytesReceived = bytesReceived
        };
    }
}
