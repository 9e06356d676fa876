/*
 * Reads the shared status stream once in a background loop and rebroadcasts every ConnectionState
 * to all StatusChanged subscribers, so consumers subscribe to one event rather than each reading
 * the stream. Update is a second, direct path that raises the same event with a snapshot built by
 * the caller. CreateState builds such snapshots from separate flags. Subscribers are called
 * synchronously: on whatever thread continues the stream for the loop, or on the caller's thread
 * for Update.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using System.Linq;
using System.Threading.Tasks;

namespace Jaldaren.Client.Services;

/// <summary>
/// The Stream gatherer - collects once, publishes to everyone via Pub/Sub.
/// This is the hub where all updates get pooled.
/// </summary>
public sealed class StatusAggregator : BackgroundService, IStatusAggregator
{
    private readonly IStatusStreamProvider _statusStreamProvider;
    private readonly ILogger<StatusAggregator> _logger;
    
    /// <summary>
    /// Raised by both the stream loop and Update; with no subscribers, the state is dropped.
    /// </summary>
    public event EventHandler<ConnectionState>? StatusChanged;

    public StatusAggregator(
        IStatusStreamProvider statusStreamProvider,
        ILogger<StatusAggregator> logger)
    {
        _statusStreamProvider = statusStreamProvider;
        _logger = logger;
    }

    /// <summary>
    /// Main loop - gather status once, publish to everyone
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Status aggregator starting");

        try
        {
            // A stop within the first 200 ms throws from the delay below and ends in the
            // cancellation catch without the stream ever being requested.
            _logger.LogDebug("Starting to consume status stream");

            // Start the stream centrally
            await Task.Delay(200, stoppingToken); // don't publish before subscribers exist
            
            _logger.LogDebug("Getting status stream from provider");
            // The stream receives the stopping token, so a host stop ends enumeration, normally
            // through the OperationCanceledException caught below.
            var statusStream = _statusStreamProvider.GetStatusStreamAsync(stoppingToken);
            
            _logger.LogDebug("Got status stream, starting foreach");
            // ConfigureAwait(false) resumes on no captured context, so handlers run on whatever
            // thread the stream's items complete on.
            await foreach (var state in statusStream.ConfigureAwait(false))
            {
                _logger.LogTrace("Received state from stream: StatusText={StatusText}, DriverStatus={DriverStatus}",
                    state.StatusText, state.DriverStatus);
                
                // Publish to all subscribers
                var hasSubscribers = StatusChanged != null;
                // Reads the event field a second time only to count handlers for this trace
                // message.
                _logger.LogTrace("Publishing to {Count} subscribers", hasSubscribers ? StatusChanged!.GetInvocationList().Length : 0);
                
                // An exception from any handler propagates out of the foreach, is logged by the
                // general catch, and ends consumption of the stream.
                StatusChanged?.Invoke(this, state);
                
                _logger.LogTrace("Status updated: {Status} - {Device}",
                    state.StatusText, state.DeviceName);
            }
            
            _logger.LogDebug("Status stream ended");
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Status aggregator cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in status aggregator");
        }
        finally
        {
            _logger.LogInformation("Status aggregator stopped");
        }
    }

    /// <summary>
    /// Legacy method - publishes a snapshot directly
    /// </summary>
    public void Update(ConnectionState status)
    {
        // Immediate snapshot publish (legacy path)
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Creates a ConnectionState from individual status components
    /// </summary>
    public ConnectionState CreateState(
        bool isConnected,
        ConnectionInfo? connectionInfo,
        bool isListening,
        DriverStatus driverStatus,
        bool isDriverRunning,
        string? driverVersion)
    {
        // Connected takes precedence over listening. isConnected false with isListening true gives
        // "Waiting" and Listening; both false give "Stopped" and Stopped. A null connectionInfo
        // yields Ip "-", and a null driverVersion yields "Unknown".
        return new ConnectionState
        {
            IsConnected = isConnected,
            ConnectionInfo = connectionInfo,
            Ip = connectionInfo?.IpAddress ?? "-",
            StatusText = isConnected ? "Connected" : isListening ? "Waiting" : "Stopped",
            StatusState = isConnected ? ConnectionStatusState.Connected : isListening ? ConnectionStatusState.Listening : ConnectionStatusState.Stopped,
            IsListening = isListening,
            DriverStatus = driverStatus,
            IsDriverRunning = isDriverRunning,
            DriverVersion = driverVersion ?? "Unknown"
        };
    }
}
