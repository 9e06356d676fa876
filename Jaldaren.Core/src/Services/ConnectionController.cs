/*
 * Brings up a connection in two steps: a start call makes sure the driver service is connected,
 * then starts the network listener, while a stop call only stops that listener. A flag keeps start
 * calls from overlapping. Status changes raised by the status aggregator are re-raised to this
 * class's own subscribers, subscribed from the constructor.
 */
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Models;

namespace Jaldaren.Core.Services;

public class ConnectionController : IConnectionController
{
    private readonly IDriverService _driverService;
    private readonly IDriverManager _driverManager;
    private readonly INetworkService _networkService;
    private readonly IStatusAggregator _statusAggregator;
    private readonly ILogger<ConnectionController> _logger;
    /// <summary>
    /// True only while StartAsync runs, so that a second call made during a start returns at once.
    /// </summary>
    private bool _isConnecting;

    public ConnectionController(
        IDriverService driverService,
        IDriverManager driverManager,
        INetworkService networkService,
        IStatusAggregator statusAggregator,
        ILogger<ConnectionController> logger)
    {
        _driverService = driverService;
        _driverManager = driverManager;
        _networkService = networkService;
        _statusAggregator = statusAggregator;
        _logger = logger;

        _logger.LogInformation("ConnectionController initialized");

        // Subscribe to status changes
        _statusAggregator.StatusChanged += OnStatusChanged;
    }

    public bool IsConnecting => _isConnecting;

    public event EventHandler<ConnectionState>? StateChanged;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // An overlapping call returns without waiting, so its task completes before the running
        // start has finished.
        if (_isConnecting)
        {
            _logger.LogDebug("Connection already in progress, skipping");
            return;
        }

        try
        {
            _isConnecting = true;
            _logger.LogInformation("Starting connection process");

            // Step 1: Ensure driver is connected
            if (!_driverService.IsConnected)
            {
                _logger.LogDebug("Driver service not connected, attempting to connect");
                // Both this call and the network start get CancellationToken.None, so the token
                // passed to StartAsync does not reach them.
                var driverConnected = await _driverService.ConnectAsync(CancellationToken.None);
                _logger.LogDebug("Driver connect result: {Connected}", driverConnected);

                if (!driverConnected)
                {
                    _logger.LogError("Failed to connect to driver");
                    // The catch below logs and rethrows this, and the network listener is not
                    // started.
                    throw new InvalidOperationException("Failed to connect to driver");
                }
            }
            else
            {
                _logger.LogDebug("Driver service already connected");
            }

            // Step 2: Start network service to listen for transmitters
            _logger.LogDebug("Starting network service");
            var networkStarted = await _networkService.StartListeningAsync(CancellationToken.None);
            _logger.LogDebug("Network service start result: {Success}", networkStarted);

            // StartAsync still returns normally here, so callers get the same result whether or
            // not the network started.
            if (!networkStarted)
            {
                _logger.LogWarning("Failed to start network service");
                // Don't throw here - we might still want to work without network
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start connection");
            throw;
        }
        finally
        {
            // Clearing the flag in finally lets a later StartAsync run after a success, a failure
            // or an exception.
            _isConnecting = false;
            _logger.LogDebug("Connection process completed");
        }
    }

    /// <summary>
    /// Only the network listener is stopped; the driver connection stays as it is, and the
    /// connecting flag is not checked.
    /// </summary>
    public async Task StopAsync()
    {
        try
        {
            _logger.LogInformation("Stopping connection");

            // Stop network service
            await _networkService.StopListeningAsync();
            _logger.LogInformation("Connection stopped successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop connection");
            throw;
        }
    }

    /// <summary>
    /// The aggregator's sender is dropped and this controller is passed as sender instead; the
    /// state itself is passed on unchanged.
    /// </summary>
    private void OnStatusChanged(object? sender, ConnectionState state)
    {
        // Forward status changes to our subscribers
        StateChanged?.Invoke(this, state);
    }
}
