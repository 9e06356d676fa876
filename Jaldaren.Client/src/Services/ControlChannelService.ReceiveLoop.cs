using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Services;

public sealed partial class ControlChannelService
{
    /// <summary>
    /// Receives datagrams until <see cref="StopAsync"/> clears <c>_running</c> and closes the
    /// socket; each one is dispatched with its sender's address.
    /// </summary>
    private void ReceiveLoop()
    {
        // Larger than any valid request, so an oversized datagram keeps its length and is refused
        // by the parsers.
        var buffer = new byte[2048];
        while (_running)
        {
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            int length;
            try
            {
                length = _socket!.ReceiveFrom(buffer, ref remote);
            }
            catch (SocketException ex) when (_running && ex.SocketErrorCode is SocketError.TimedOut
                                                 or SocketError.MessageSize or SocketError.ConnectionReset)
            {
                continue;
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                if (_running)
                {
                    _logger.LogError(ex, "Control channel receive failed - phone controls stopped");
                }
                break;
            }

            try
            {
                Dispatch(buffer, length, ((IPEndPoint)remote).Address, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Control datagram from {Source} could not be handled", remote);
            }
        }
    }
}
