namespace Jaldaren.Core.Models;

/// <summary>
/// Overall state of the receive side, shown by the connection indicators.
/// </summary>
public enum ConnectionStatusState
{
    Initializing,
    Ready,
    Listening,
    Connected,
    Stopped,
    Error
}
