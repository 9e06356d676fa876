using System.Net;

namespace Jaldaren.Core.Services;

/// <summary>
/// Discovery beacons to the LAN and unicast feedback to the connected phone.
/// </summary>
public interface IBroadcastService
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    void SetNcStatusProvider(INcStatusProvider provider);
    void SetVolumeStatusProvider(IVolumeStatusProvider provider);
    Task<bool> BroadcastToAsync(IPEndPoint endpoint, ushort epoch, int packetsLost, string? pairingToken, bool bypassRateLimit = false);
}
