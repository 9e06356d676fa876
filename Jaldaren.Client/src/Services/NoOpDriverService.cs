/*
 * Stands in for the driver I/O service when driver functionality is off. It never connects,
 * discards audio writes, and reports zero for ring-buffer measurements. The configuration calls
 * (buffer reset, performance mode, lag multiplier) log their argument and report true, while
 * connection attempts report false. IsConnected is fixed at false. The only state is a disposed
 * flag, and no other member reads it.
 */
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Driver;
using Jaldaren.Core.Services;

namespace Jaldaren.Client.Services;

/// <summary>
/// No-operation driver service for running without driver functionality
/// </summary>
public class NoOpDriverService : IDriverService, IDisposable
{
    private readonly ILogger<NoOpDriverService> _logger;
    private bool _disposed;

    public NoOpDriverService(ILogger<NoOpDriverService> logger)
    {
        _logger = logger;
        _logger.LogWarning("NoOpDriverService initialized - driver functionality disabled");
    }

    /// <summary>
    /// Constant: ConnectAsync, Connect and Disconnect never change it.
    /// </summary>
    public bool IsConnected => false;

    public Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: ConnectAsync called");
        return Task.FromResult(false);
    }

    public Task DisconnectAsync()
    {
        _logger.LogInformation("NoOp: DisconnectAsync called");
        return Task.CompletedTask;
    }

    public Task<uint> WriteAudioDataAsync(ReadOnlyMemory<byte> audioData, uint bytesMissed = 0, CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("NoOp: WriteAudioDataAsync called with {bytes} bytes", audioData.Length);
        // Only the buffer length is read, for the debug log; the data and bytesMissed are ignored,
        // and zero is returned.
        return Task.FromResult<uint>(0);
    }

    public Task<bool> ResetBufferAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: ResetBufferAsync called");
        // Reports success with nothing to reset. The two setters below do the same and only log
        // their argument.
        return Task.FromResult(true);
    }

    public Task<bool> SetPerformanceModeAsync(PerformanceMode mode, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: SetPerformanceModeAsync called with mode {mode}", mode);
        return Task.FromResult(true);
    }

    public Task<bool> SetLagMultiplierAsync(uint lagMultiplier, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: SetLagMultiplierAsync called with multiplier {multiplier}", lagMultiplier);
        return Task.FromResult(true);
    }

    // Legacy synchronous methods
    public bool Connect()
    {
        _logger.LogInformation("NoOp: Connect called");
        // The synchronous path matches ConnectAsync: a logged attempt that reports false.
        return false;
    }

    public void Disconnect()
    {
        _logger.LogInformation("NoOp: Disconnect called");
    }

    public double GetRingBufferOccupancyMs()
    {
        _logger.LogDebug("NoOp: GetRingBufferOccupancyMs called");
        // Both ring-buffer figures are 0.0 milliseconds, logged at debug level only.
        return 0.0;
    }

    public double GetRingBufferSizeMs()
    {
        _logger.LogDebug("NoOp: GetRingBufferSizeMs called");
        return 0.0;
    }

    public RingSnapshot GetRingSnapshot()
    {
        // Returns the type's default value without logging; TryGetDriverDiagnostics likewise
        // returns null.
        return default;
    }

    public DriverDiagnostics? TryGetDriverDiagnostics()
    {
        return null;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls log only once; no resource is held.
        if (!_disposed)
        {
            _disposed = true;
            _logger.LogInformation("NoOpDriverService disposed");
        }
    }
}
