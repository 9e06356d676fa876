namespace Jaldaren.Core.Services;

/// <summary>
/// Connect (driver, then listener) and disconnect (listener) as the connection page asks.
/// </summary>
public interface IConnectionController
{
    bool IsConnecting { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
}
