using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Jaldaren.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Core.Services;

public interface IStreamContextProbe
{
    Task<StreamStartContext> ProbeAsync(string phoneIp);
}

/// <summary>
/// Reads the stream-start context that .NET can see: the adapter that reaches the phone, its link
/// speed, whether a VPN adapter is up, and the capture endpoint's state. What cannot be read stays null.
/// </summary>
public sealed class StreamContextProbe : IStreamContextProbe
{
    private readonly IEndpointVolume _endpointVolume;
    private readonly ILogger<StreamContextProbe> _logger;

    public StreamContextProbe(IEndpointVolume endpointVolume, ILogger<StreamContextProbe> logger)
    {
        _endpointVolume = endpointVolume;
        _logger = logger;
    }

    public Task<StreamStartContext> ProbeAsync(string phoneIp) => Task.Run(() =>
    {
        NetworkInterface? adapter = null;
        bool? vpnPresent = null;
        try
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var local = LocalAddressTowards(phoneIp);
            adapter = local == null ? null : interfaces.FirstOrDefault(ni =>
                ni.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(local)));
            vpnPresent = interfaces.Any(ni => ni.OperationalStatus == OperationalStatus.Up &&
                (ni.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel ||
                 ni.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Network part of the stream context could not be read");
        }

        return new StreamStartContext
        {
            NetAdapter = adapter?.NetworkInterfaceType.ToString(),
            NetLinkMbps = adapter is { Speed: > 0 } ? adapter.Speed / 1_000_000 : null,
            VpnAdapterPresent = vpnPresent,
            EndpointDefaultMic = _endpointVolume.TryGetIsDefaultCaptureEndpoint(),
            EndpointVolumePercent = _endpointVolume.TryGetVolumePercent(),
            EndpointMuted = _endpointVolume.TryGetMuted(),
        };
    });

    /// <summary>
    /// The local address the system routes to the phone from; connecting a UDP socket sends nothing.
    /// </summary>
    private static IPAddress? LocalAddressTowards(string phoneIp)
    {
        if (!IPAddress.TryParse(phoneIp, out var remote))
            return null;
        using var socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(remote, 9);
        return (socket.LocalEndPoint as IPEndPoint)?.Address;
    }
}
