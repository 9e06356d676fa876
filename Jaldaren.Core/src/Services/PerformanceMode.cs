namespace Jaldaren.Core.Services;

/// <summary>
/// Latency/quality trade-off; DriverService turns each into a lag multiplier for the driver.
/// </summary>
public enum PerformanceMode
{
    LowLatency,
    Balanced,
    HighQuality
}
