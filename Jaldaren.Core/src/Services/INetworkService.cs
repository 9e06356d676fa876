using Jaldaren.Core.Models;

namespace Jaldaren.Core.Services;

/// <summary>
/// The receive pipeline: listening for the phone, its current connection and feedback to it.
/// </summary>
public interface INetworkService
{
    bool IsListening { get; }
    ConnectionInfo? CurrentConnection { get; }
    event EventHandler<AudioDataReceivedEventArgs>? AudioDataReceived;
    event EventHandler<ConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
    Task<bool> StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    Task<bool> StartListeningAsync(CancellationToken cancellationToken = default);
    Task StopListeningAsync();
    Task SendStatusFeedbackNowAsync();
}
