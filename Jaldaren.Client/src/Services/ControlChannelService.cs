/*
 * Listens on a fixed UDP port for control datagrams from the phone and hands each one to the
 * noise-cancellation or input-volume handler. StartAsync first registers both handlers with the
 * broadcast service as status providers. It then binds the socket and starts a named background
 * thread running ReceiveLoop. StopAsync and Dispose clear the running flag and close the socket.
 * Dispatch reads a 4-byte leading magic and passes the buffer, length, sender address and
 * timestamp to the matching handler.
 */
using System.Net;
using System.Net.Sockets;
using Jaldaren.Core.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Services;

/// <summary>
/// Owns the dedicated control channel - a UDP socket on <see cref="ControlPort"/> on which the
/// phone sends noise-cancellation and input-volume requests. A single background thread receives
/// each datagram and routes it by its leading magic; anything else falls through harmlessly.
/// </summary>
public sealed partial class ControlChannelService : IHostedService, IDisposable
{
    private const int ControlPort = 37720;
    /// <summary>
    /// Dispatch matches the leading Int32 against these values, and any other value is dropped
    /// without a reply.
    /// </summary>
    private const int NcControlMagic = 1;
    private const int InputVolumeControlMagic = 2;

    private readonly NoiseCancellationControlService _noiseCancellation;
    private readonly InputVolumeControlService _inputVolume;
    private readonly Jaldaren.Core.Services.IBroadcastService _broadcast;
    private readonly Microsoft.Extensions.Logging.ILogger<ControlChannelService> _logger;

    private Socket? _socket;
    private Thread? _thread;
    private volatile bool _running;

    public ControlChannelService(
        NoiseCancellationControlService noiseCancellation,
        InputVolumeControlService inputVolume,
        Jaldaren.Core.Services.IBroadcastService broadcast,
        Microsoft.Extensions.Logging.ILogger<ControlChannelService> logger)
    {
        _noiseCancellation = noiseCancellation;
        _inputVolume = inputVolume;
        _broadcast = broadcast;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The providers are registered before the socket is opened, so they stay registered even
        // if binding fails below.
        _broadcast.SetNcStatusProvider(_noiseCancellation);
        _broadcast.SetVolumeStatusProvider(_inputVolume);

        try
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.ReceiveBufferSize = 8192;
            // Blocking receives on this socket give up after 500 ms instead of waiting
            // indefinitely.
            _socket.ReceiveTimeout = 500;
            _socket.Bind(new IPEndPoint(IPAddress.Any, ControlPort));

            _running = true;
            _thread = new Thread(ReceiveLoop)
            {
                Name = "Jaldaren-Control",
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _thread.Start();
            _logger.LogInformation("Control channel listening on UDP {Port}", ControlPort);
        }
        catch (Exception ex)
        {
            // Failures, such as a SocketException when the port is already in use, are logged and
            // swallowed, so host startup goes on without phone controls.
            _logger.LogError(ex, "Failed to start the control channel - phone controls unavailable");
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _running = false;
        // Closing the socket makes a blocked receive on the loop thread fail. Join then waits at
        // most two seconds, and because the thread is a background thread it cannot keep the
        // process alive.
        _socket?.Close();
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
        return Task.CompletedTask;
    }

    /// <summary>Routes one datagram by its leading magic.</summary>
    public void Dispatch(byte[] buffer, int length, IPAddress source, DateTime now)
    {
        // A datagram shorter than four bytes cannot hold the magic, so it is ignored.
        if (length < 4)
        {
            return;
        }

        // BitConverter uses the machine's byte order, so on little-endian hardware the bytes 01 00
        // 00 00 give magic 1 and route to noise cancellation.
        int magic = BitConverter.ToInt32(buffer, 0);
        switch (magic)
        {
            case NcControlMagic:
                _noiseCancellation.HandlePacket(buffer, length, source, now);
                break;
            case InputVolumeControlMagic:
                _inputVolume.HandlePacket(buffer, length, source, now);
                break;
        }
    }

    public void Dispose()
    {
        _running = false;
        _socket?.Dispose();
    }
}
