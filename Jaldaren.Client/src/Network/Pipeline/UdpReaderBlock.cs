using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// First block of the receive pipeline: receives the phone's datagrams on a UDP port and queues
/// them, stamped with their receive time and tick, for the decode block. The channel never
/// blocks the socket: when it is full the oldest packet is evicted and counted as a drop.
/// </summary>
public sealed class UdpReaderBlock : IPipelineBlock
{
    private readonly Channel<RawPacket> _output;
    private readonly ILogger<UdpReaderBlock> _logger;
    private readonly PipelineDiagnostics? _diagnostics;
    private readonly Socket _socket;
    private readonly int _port;

    public UdpReaderBlock(
        int port,
        Channel<RawPacket> output,
        ILogger<UdpReaderBlock> logger,
        PipelineDiagnostics? diagnostics = null)
    {
        _port = port;
        _output = output;
        _logger = logger;
        _diagnostics = diagnostics;

        // Bound here, so a port already in use fails the pipeline start rather than a later task.
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _socket.Bind(new IPEndPoint(IPAddress.Any, port));
        }
        catch
        {
            _socket.Dispose();
            throw;
        }
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[UDP_READER] Listening on port {Port}", _port);
        var buffer = new byte[65536];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        long received = 0;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                SocketReceiveFromResult result;
                try
                {
                    result = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellationToken);
                }
                catch (SocketException ex)
                {
                    // A single failed receive (e.g. an ICMP reset reported on the socket) does not
                    // end the stream.
                    _logger.LogDebug(ex, "[UDP_READER] Receive failed");
                    continue;
                }

                var packet = new RawPacket(
                    buffer.AsSpan(0, result.ReceivedBytes).ToArray(),
                    (IPEndPoint)result.RemoteEndPoint,
                    DateTime.UtcNow,
                    Environment.TickCount64);
                received++;

                int dropped = _output.WriteDroppingOldest(packet);
                if (dropped > 0)
                {
                    _diagnostics?.RecordRawChannelDrop(dropped);
                    _logger.LogWarning("[UDP_READER] Raw packet channel full - dropped {Count} oldest packet(s)", dropped);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        catch (ObjectDisposedException)
        {
            // Socket closed by Dispose
        }
        finally
        {
            _output.Writer.TryComplete();
            _logger.LogInformation("[UDP_READER] Stopped - {Received} packet(s) received", received);
        }
    }

    public void Run(CancellationToken cancellationToken)
        => ExecuteAsync(cancellationToken).GetAwaiter().GetResult();

    public void Dispose() => _socket.Dispose();
}
