using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Network.Pipeline;
using Jaldaren.Client.Services;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.Core.Telemetry;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

using System.Globalization;
using System.Runtime.InteropServices;

using JaldaRen.Client.Platform;
namespace Jaldaren.Client.Network;

/// <summary>
/// Hosted service that manages network operations and pipeline lifecycle for Jaldaren.Client.
/// </summary>
public sealed class NetworkPipelineHostedService(
    IDriverService driverService,
    IDriverManager driverManager,
    IBroadcastService broadcastService,
    IDeepFilterNetProcessor deepFilterNetProcessor,
    DeepFilterNetSettingsService deepFilterNetSettingsService,
    ITelemetryService telemetry,
    IStreamContextProbe streamContextProbe,
    ILogger<NetworkPipelineHostedService> logger,
    ILoggerFactory loggerFactory
) : BackgroundService, INetworkService
{
    private readonly IDriverService _driverService = driverService;
    private readonly IDriverManager _driverManager = driverManager;
    private readonly IBroadcastService _broadcastService = broadcastService;
    private readonly IDeepFilterNetProcessor _deepFilterNetProcessor = deepFilterNetProcessor;
    private readonly DeepFilterNetSettingsService _deepFilterNetSettingsService = deepFilterNetSettingsService;
    private readonly ITelemetryService _telemetry = telemetry;
    private readonly IStreamContextProbe _streamContextProbe = streamContextProbe;
    private readonly ILogger<NetworkPipelineHostedService> _logger = logger;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;

    // Inter-block channels — created fresh for each StartListeningAsync()
    private Channel<RawPacket>? _rawPacketChannel;
    private Channel<AudioFrame>? _decodedFrameChannel;
    private Channel<AudioFrame>? _audioFrameChannel;

    // Pipeline instances
    private UdpReaderBlock? _audioReaderBlock;
    private CombinedDecodeBlock? _combinedDecodeBlock;
    private DeepFilterNetBlock? _deepFilterNetBlock;
    private AudioSinkBlock? _sinkBlock;
    private PipelineDiagnostics? _diagnostics;

    // Task management
    private readonly List<Task> _pipelineTasks = [];
    private CancellationTokenSource? _pipelineCts;
    private bool _isListening;

    private volatile string _endedReason = "normal";
    private volatile Task _streamStartedEmission = Task.CompletedTask;

    // LatePackets is a lifetime counter; the per-stream summary reports what
    // was dropped during THIS stream, so the value at the previous summary
    // is the baseline subtracted at the next one.
    private long _lateDroppedAtLastSummary;

    // Public Properties

    /// <inheritdoc />
    public bool IsListening => _isListening;

    /// <inheritdoc />
    public ConnectionInfo? CurrentConnection => _sinkBlock?.GetCurrentConnection();

    /// <summary>
    /// Event raised when audio data is received
    /// </summary>
    public event EventHandler<AudioDataReceivedEventArgs>? AudioDataReceived;

    /// <summary>
    /// Event raised when connection status changes
    /// </summary>
    public event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    // BackgroundService Implementation

    /// <summary>
    /// Main hosted service execution method
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Network pipeline service starting");

        try
        {
            // Wait for driver initialization to complete
            _logger.LogDebug("Waiting for driver initialization");
            // WaitAsync lets host shutdown abandon the wait, even though the initialization task
            // itself takes no token.
            await _driverManager.WaitForInitializationAsync().WaitAsync(stoppingToken);

            // Check if driver is properly initialized
            if (_driverManager.Status != DriverStatus.InstalledAndActive)
            {
                _logger.LogWarning("Driver not installed - network services will start but audio won't be sent to driver");
                // Don't return - let network services try to start anyway
                // User might install/connect driver later
            }
            else if (!_driverService.IsConnected)
            {
                // Driver installed but not connected, try to connect
                _logger.LogInformation("Connecting to driver...");
                if (await _driverService.ConnectAsync(stoppingToken))
                {
                    _logger.LogInformation("Successfully connected to driver");
                }
                else
                {
                    _logger.LogWarning("Failed to connect to driver - network services will continue but audio won't be sent to driver");
                    // Continue anyway - maybe user will fix driver connection later
                }
            }
            else
            {
                _logger.LogInformation("Driver already connected");
            }

            // Start network services regardless of driver status
            await StartListeningAsync(stoppingToken);

            // Keep running until cancellation is requested
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Network pipeline service cancelled");
        }
        catch (Exception ex)
        {
            // "error" later replaces a "listener_stopped" reason in the stream summary.
            _endedReason = "error";
            _logger.LogError(ex, "Network pipeline service error");
        }
        finally
        {
            await StopListeningAsync();
            _logger.LogInformation("Network pipeline service stopped");
        }
    }

    // INetworkService Implementation

    /// <summary>
    /// Starts a listening that receives audio packets from the phone and processes them through the pipeline.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to stop the listening</param>
    /// <returns>True if listening started successfully, false otherwise</returns>
    public async Task<bool> StartListeningAsync(CancellationToken cancellationToken = default)
    {
        if (_isListening)
        {
            _logger.LogWarning("Network pipeline already running");
            // A second start returns true without rebuilding channels or blocks.
            return true;
        }

        try
        {
            _logger.LogInformation("Starting network pipeline");
            // A cause recorded for an earlier stream does not carry over to this one.
            _endedReason = "normal";

            // Create bounded channels
            var channelOptions = new BoundedChannelOptions(128)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = true
            };

            _rawPacketChannel = Channel.CreateBounded<RawPacket>(channelOptions);

            _decodedFrameChannel = Channel.CreateBounded<AudioFrame>(channelOptions);
            _audioFrameChannel = Channel.CreateBounded<AudioFrame>(channelOptions);

            // Create diagnostics
            _diagnostics = new PipelineDiagnostics();

            // Create blocks
            _audioReaderBlock = new UdpReaderBlock(
                37719,
                _rawPacketChannel,
                _loggerFactory.CreateLogger<UdpReaderBlock>(),
                _diagnostics
            );

            _combinedDecodeBlock = new CombinedDecodeBlock(
                _rawPacketChannel.Reader,
                _decodedFrameChannel,
                _loggerFactory.CreateLogger<CombinedDecodeBlock>(),
                _diagnostics
            );

            _deepFilterNetBlock = new DeepFilterNetBlock(
                _decodedFrameChannel.Reader,
                _audioFrameChannel,
                _deepFilterNetProcessor,
                _deepFilterNetSettingsService,
                _loggerFactory.CreateLogger<DeepFilterNetBlock>(),
                _diagnostics
            );

            _sinkBlock = new AudioSinkBlock(
                _audioFrameChannel.Reader,
                _driverService,
                _driverManager,
                _broadcastService,
                _loggerFactory.CreateLogger<AudioSinkBlock>(),
                _diagnostics
            );

            // Subscribe to UI events
            _sinkBlock.AudioDataReceived += OnAudioDataReceived;
            _sinkBlock.ConnectionUpdated += OnConnectionUpdated;
            _sinkBlock.StreamEnded += OnStreamEnded;
            // Fresh diagnostics start the lifetime late-packet counter at zero, so the baseline
            // has to reset with it. Otherwise the first summary would subtract a count from the
            // old pipeline.
            _lateDroppedAtLastSummary = 0;

            // Start the broadcast service before the network reader.
            await _broadcastService.StartAsync(cancellationToken);

            // Create cancellation token source for pipeline tasks
            _pipelineCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _pipelineCts.Token;

            // Start the audio reader as its own Task.Run (it does no timing-
            // sensitive work).
            _pipelineTasks.Add(LogOnFault("AudioReader", Task.Run(() => _audioReaderBlock.ExecuteAsync(token), token)));

            // Decode / DeepFilter / Sink run on HIGH/CRITICAL MMCSS threads (see
            // RunMmcssThread); a fault in any of them is surfaced by LogOnFault.
            // Diagnostics keeps its Task.Run.
            _pipelineTasks.Add(LogOnFault("Decode", PriorityPolicy.RunMmcssThread(
                "Jaldaren-Decode",
                "Pro Audio",
                PriorityPolicy.AVRT_PRIORITY.AVRT_PRIORITY_HIGH,
                ct => _combinedDecodeBlock.Run(ct),
                token,
                w => _logger.LogWarning("{Warning}", w))));
            _pipelineTasks.Add(LogOnFault("DeepFilter", PriorityPolicy.RunMmcssThread(
                "Jaldaren-DeepFilter",
                "Pro Audio",
                PriorityPolicy.AVRT_PRIORITY.AVRT_PRIORITY_HIGH,
                ct => _deepFilterNetBlock.Run(ct),
                token,
                w => _logger.LogWarning("{Warning}", w))));
            _pipelineTasks.Add(LogOnFault("Sink", PriorityPolicy.RunMmcssThread(
                "Jaldaren-Sink",
                "Pro Audio",
                PriorityPolicy.AVRT_PRIORITY.AVRT_PRIORITY_CRITICAL,
                ct => _sinkBlock.Run(ct),
                token,
                w => _logger.LogWarning("{Warning}", w))));
            _pipelineTasks.Add(LogOnFault("Diagnostics", Task.Run(() => LogDiagnosticsAsync(token), token)));

            // Set only after every task is started. A failure before this point leaves the flag
            // false, so the StopListeningAsync call in the catch returns at once.
            _isListening = true;

            _logger.LogInformation("Network pipeline started successfully");
            return true;
        }
        catch (Exception ex)
        {
            _endedReason = "startup_failed";
            _logger.LogError(ex, "Failed to start network pipeline");
            await StopListeningAsync();
            return false;
        }
    }

    /// <summary>
    /// A pipeline block must only ever return by cancellation, so an unobserved
    /// fault in one of these tasks means that stage is dead while the app still
    /// reports "listening". WinExe executables have no console, so a discarded
    /// task exception vanishes entirely — this is the only place that sees it.
    /// </summary>
    private Task LogOnFault(string blockName, Task task)
    {
        // The continuation is discarded on purpose: the original task is returned so
        // StopListeningAsync still awaits the real block and sees its fault in Task.WhenAll.
        _ = task.ContinueWith(
            t =>
            {
                _endedReason = "pipeline_fault";
                // Runs only when the task faults, not on cancellation, so a clean shutdown leaves
                // the ended reason untouched. A faulted task always carries an exception, which
                // makes the null-forgiving operator hold here.
                _logger.LogError(t.Exception!.GetBaseException(), "[PIPELINE] {Block} task faulted - this stage is no longer running", blockName);
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Stops the current listening
    /// </summary>
    public async Task StopListeningAsync()
    {
        // This guard also makes repeated stops, including the one from Dispose after ExecuteAsync
        // has already stopped, do nothing.
        if (!_isListening)
            return;

        _logger.LogInformation("Stopping network pipeline");
        _isListening = false;

        // Beacons stop first, so phones are no longer invited while the pipeline is being torn
        // down.
        await _broadcastService.StopAsync();

        // Cancel pipeline tasks
        _pipelineCts?.Cancel();

        // Wait for pipeline tasks to complete
        if (_pipelineTasks.Count > 0)
        {
            try
            {
                // A block fault is rethrown here as its own exception type.
                await Task.WhenAll(_pipelineTasks);
            }
            catch (OperationCanceledException)
            {
                // Expected when cancelling
            }
            catch (Exception)
            {
                // A faulted block was already logged by LogOnFault; disposal and unsubscription
                // below still run.
            }

            _pipelineTasks.Clear();
        }

        // Blocks are disposed only after their tasks have finished, so no running stage uses a
        // disposed block. The sink block is not disposed here.
        _audioReaderBlock?.Dispose();
        _combinedDecodeBlock?.Dispose();
        _deepFilterNetBlock?.Dispose();

        // Unsubscribe from events
        if (_sinkBlock != null)
        {
            _sinkBlock.AudioDataReceived -= OnAudioDataReceived;
            _sinkBlock.ConnectionUpdated -= OnConnectionUpdated;
            _sinkBlock.StreamEnded -= OnStreamEnded;
        }

        // Dispose resources
        _pipelineCts?.Dispose();
        _pipelineCts = null;

        // Bound the wait: a hung telemetry emission must not stall shutdown.
        try
        {
            // Three seconds is the maximum time shutdown waits for queued start events before
            // moving on.
            await _streamStartedEmission.WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (TimeoutException)
        {
            _logger.LogDebug("Stream-started emission still pending at shutdown");
        }

        _logger.LogInformation("Network pipeline stopped");
    }

    // Private Methods

    /// <summary>
    /// Periodic pipeline health report: channel depths plus per-window drop
    /// and timing counters.
    /// </summary>
    private async Task LogDiagnosticsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // When idle the window snapshot is identical every 5 s; log it
            // once per continuously-idle run.
            string? lastIdleSnapshot = null;

            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

                // Read into a local once so the whole tick uses a single diagnostics instance.
                var diagnostics = _diagnostics;
                if (diagnostics is null)
                    continue;

                var snapshot = diagnostics.SnapshotAndResetWindow();
                // Ring occupancy is read only while the driver is connected, and a disconnected
                // driver counts as an empty ring for the idle test.
                var ringMs = _driverService.IsConnected ? _driverService.GetRingBufferOccupancyMs() : 0;

                var rawDepth = _rawPacketChannel?.Reader.Count ?? 0;
                var decodedDepth = _decodedFrameChannel?.Reader.Count ?? 0;
                var audioDepth = _audioFrameChannel?.Reader.Count ?? 0;

                // Channel depths and the ring level are sampled every tick; any
                // non-zero value means the pipeline is not idle.
                var idle = rawDepth == 0 && decodedDepth == 0 && audioDepth == 0 && ringMs == 0;
                // Any non-idle tick always logs and clears the remembered snapshot, so the next
                // idle period logs once again. An idle tick logs only when its snapshot differs
                // from the last idle one.
                if (!idle || snapshot != lastIdleSnapshot)
                {
                    lastIdleSnapshot = idle ? snapshot : null;
                    _logger.LogInformation(
                        "[PIPELINE] depth raw={RawDepth} decoded={DecodedDepth} audio={AudioDepth}; ring={RingMs:F1}ms; {Snapshot}",
                        rawDepth, decodedDepth, audioDepth,
                        ringMs,
                        snapshot);
                }

            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pipeline diagnostics loop error");
        }
    }

    /// <inheritdoc />
    public Task SendStatusFeedbackNowAsync()
        => _sinkBlock?.SendImmediateFeedbackAsync() ?? Task.CompletedTask;

    // Event Handlers

    /// <summary>
    /// Handles audio data received events from the sink block
    /// </summary>
    private void OnAudioDataReceived(object? sender, AudioDataReceivedEventArgs e)
    {
        AudioDataReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Handles connection updated events from the sink block
    /// </summary>
    private void OnConnectionUpdated(object? sender, ConnectionInfo connection)
    {
        var isConnected = connection.IsConnected;
        ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(isConnected, connection));

        try
        {
            var props = new Dictionary<string, string>
            {
                ["deepfilter_enabled"] = _deepFilterNetSettingsService.CurrentSettings.Enabled ? "true" : "false",
            };
            if (!string.IsNullOrEmpty(connection.PairingToken))
            {
                props["pairing_token"] = connection.PairingToken;
            }
            var occurredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var phoneIp = connection.IpAddress;

            // Enrich the event with Windows-side stream context, off the
            // pipeline thread; the start event is sent even if this fails.
            _streamStartedEmission = Task.WhenAll(_streamStartedEmission, Task.Run(async () =>
            {
                try
                {
                    // The IP is captured before the hop to the thread pool, so the probe uses the
                    // address from this update even if a later one arrives first.
                    var context = await _streamContextProbe.ProbeAsync(phoneIp).ConfigureAwait(false);
                    foreach (var kv in context.ToProps())
                        props[kv.Key] = kv.Value;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Stream context probe failed - sending the start event without it");
                }

                // The timestamp was taken before the probe, so the event records when the
                // connection changed and not when the probe finished.
                _telemetry.TrackEvent("WINDOWS_STREAM_STARTED", props, occurredAt);
            }));
        }
        catch
        {
            // Telemetry is best-effort; never let it disturb the audio pipeline.
        }
    }

    /// <inheritdoc />
    Task<bool> INetworkService.StartAsync(CancellationToken cancellationToken) => StartListeningAsync(cancellationToken);

    /// <inheritdoc />
    public Task StopAsync() => StopListeningAsync();

    public override void Dispose()
    {
        // Stop runs synchronously so the pipeline is torn down before the base class releases its
        // own cancellation source.
        StopListeningAsync().GetAwaiter().GetResult();
        base.Dispose();
    }

    /// <summary>
    /// Emits the telemetry summary of a finished stream.
    /// </summary>
    private void OnStreamEnded(object? sender, AudioSinkBlock.StreamSummary summary)
    {
        try
        {
            // The sink only knows the listener stopped. When this service has already recorded a
            // cause such as "error", "startup_failed" or "pipeline_fault", that cause replaces the
            // generic reason.
            var endedReason = summary.EndedReason == "listener_stopped" && _endedReason != "normal"
                ? _endedReason
                : summary.EndedReason;

            var props = new Dictionary<string, string>
            {
                ["duration_ms"] = summary.DurationMs.ToString(CultureInfo.InvariantCulture),
                ["transport"] = summary.IsUsb ? "usb" : "wifi",
                ["deepfilter_enabled"] = _deepFilterNetSettingsService.CurrentSettings.Enabled ? "true" : "false",
                ["ended_reason"] = endedReason,
                ["packets_received"] = summary.PacketsReceived.ToString(CultureInfo.InvariantCulture),
                ["packets_missed"] = summary.PacketsMissed.ToString(CultureInfo.InvariantCulture),
                ["bytes_received"] = summary.BytesReceived.ToString(CultureInfo.InvariantCulture),
                ["driver_write_failures"] = summary.DriverWriteFailures.ToString(CultureInfo.InvariantCulture),
                ["stale_frames_dropped"] = summary.StaleFramesDropped.ToString(CultureInfo.InvariantCulture),
                ["stall_frames_dropped"] = summary.StallFramesDropped.ToString(CultureInfo.InvariantCulture),
                ["shed_ms"] = ((long)Math.Round(summary.ShedMs)).ToString(CultureInfo.InvariantCulture),
                ["shed_events"] = summary.ShedEvents.ToString(CultureInfo.InvariantCulture),
                ["catchup_ms"] = ((long)Math.Round(summary.CatchUpMs)).ToString(CultureInfo.InvariantCulture),
                ["throttled"] = summary.ThrottledState,
            };

            // Late packets dropped during this stream only.
            var lateDropped = _diagnostics?.LatePacketsDropped ?? _lateDroppedAtLastSummary;
            props["late_packets_dropped"] = (lateDropped - _lateDroppedAtLastSummary).ToString(CultureInfo.InvariantCulture);
            _lateDroppedAtLastSummary = lateDropped;

            if (!string.IsNullOrEmpty(summary.PairingToken))
            {
                props["pairing_token"] = summary.PairingToken;
            }

            // Only present when the driver reported underrun statistics.
            if (summary.DriverUnderruns is { } underruns)
            {
                props["driver_underruns"] = underruns.ToString(CultureInfo.InvariantCulture);
                // Ring resets and pin transitions default to 0 only inside this branch, so they
                // appear exactly when underruns were reported.
                props["driver_ring_resets"] = (summary.DriverRingResets ?? 0).ToString(CultureInfo.InvariantCulture);
                props["driver_pin_transitions"] = (summary.DriverPinTransitions ?? 0).ToString(CultureInfo.InvariantCulture);

                if (summary.DriverUnderrunSeries is { } series)
                    props["driver_underrun_series"] = series;
                if (summary.DriverUnderrunSeriesTruncated)
                    props["driver_underrun_series_truncated"] = "true";
            }

            _telemetry.TrackEvent("WINDOWS_STREAM_SUMMARY", props);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to emit stream-summary telemetry");
        }
    }
}
