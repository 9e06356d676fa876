namespace Jaldaren.Core.Models;

/// <summary>
/// Information about an active connection from Android
/// </summary>
public class ConnectionInfo
{
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public DateTime LastPacketTime { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public int LastPacketNumber { get; set; }
    public int PacketsMissed { get; set; }
    public long TotalBytesReceived { get; set; }

    /// <summary>
    /// Pairing token associated with this connection, or null when none
    /// is known.
    /// </summary>
    public string? PairingToken { get; set; }

    private const double ConnectionTimeoutMs = 1500;

    public bool IsConnected
    {
        get
        {
            var timeSinceLastPacket = DateTime.UtcNow - LastPacketTime;
            // This compares against UtcNow, so LastPacketTime must be set in UTC. The default
            // value always reads as disconnected, and the window is under 1.5 seconds.
            return timeSinceLastPacket.TotalMilliseconds < ConnectionTimeoutMs;
        }
    }
}
