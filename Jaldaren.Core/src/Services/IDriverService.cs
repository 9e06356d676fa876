namespace Jaldaren.Core.Services;

/// <summary>
/// The device side of the driver: its handle, the shared audio ring and its control calls.
/// </summary>
public interface IDriverService
{
    bool IsConnected { get; }
    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task<uint> WriteAudioDataAsync(ReadOnlyMemory<byte> audioData, uint bytesMissed = 0, CancellationToken cancellationToken = default);
    Task<bool> ResetBufferAsync(CancellationToken cancellationToken = default);
    Task<bool> SetPerformanceModeAsync(PerformanceMode mode, CancellationToken cancellationToken = default);
    Task<bool> SetLagMultiplierAsync(uint lagMultiplier, CancellationToken cancellationToken = default);
    bool Connect();
    void Disconnect();
    double GetRingBufferOccupancyMs();
    double GetRingBufferSizeMs();
    RingSnapshot GetRingSnapshot();
    DriverDiagnostics? TryGetDriverDiagnostics();
}
