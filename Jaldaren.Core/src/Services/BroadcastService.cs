/*
 * Advertises this machine on the local network over UDP. A long-running loop sends a discovery
 * packet to the directed broadcast address of each active IPv4 interface on port 37718, and
 * BroadcastToAsync sends single unicast packets on demand. Both paths build packets through
 * CreateBroadcastPacket, XOR the serialized bytes with a per-instance salt and send through one
 * shared UdpClient. A one-slot semaphore serializes those sends and guards the shared last-send
 * timestamp, so a recent unicast send also postpones the next periodic broadcast. NC and volume
 * status come from providers that can be set at any time; until then packets carry defaults.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Models;
using Jaldaren.Core.Utils;
using Jaldaren.Core.Extensions;

namespace Jaldaren.Core.Services;

public sealed class BroadcastService : IBroadcastService, IAsyncDisposable, IDisposable
{
    private readonly Microsoft.Extensions.Logging.ILogger<BroadcastService> _logger;
    private readonly UdpClient _udpClient;
    private readonly string _username;
    private readonly string _os;
    /// <summary>
    /// Generated once per instance; it is both written into every packet and used to XOR that
    /// packet's bytes, so it stays the same for the service's lifetime.
    /// </summary>
    private readonly string _xorSalt;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _broadcastTask;
    /// <summary>
    /// Volatile because the setters can run on a different thread from the broadcast loop, which
    /// reads these fields for each packet it builds.
    /// </summary>
    private volatile INcStatusProvider? _ncStatusProvider;
    private volatile IVolumeStatusProvider? _volumeStatusProvider;
    public bool IsBroadcasting => _broadcastTask != null && !_broadcastTask.IsCompleted;
    /// <summary>
    /// Shared by both send paths and only written while _broadcastSemaphore is held; MinValue makes
    /// the loop's first pass send at once.
    /// </summary>
    private DateTime _lastBroadcastTime = DateTime.MinValue;
    private readonly SemaphoreSlim _broadcastSemaphore = new(1, 1);

    public BroadcastService(Microsoft.Extensions.Logging.ILogger<BroadcastService> logger)
    {
        _logger = logger;
        _udpClient = new UdpClient();
        _udpClient.EnableBroadcast = true;
        // Broadcast/feedback packets are tiny, so a 1 MB receive buffer is plenty.
        _udpClient.Client.ReceiveBufferSize = 1048576;
        // Unicast sends are single-shot; 500 ms caps a send that can't complete.
        _udpClient.Client.SendTimeout = 500;
        // Username and OS text are read once here and reused in every packet.
        _username = Environment.UserName;
        _os = Utils.OsVersionHelper.GetFriendlyOsVersion();
        _xorSalt = PacketEncryption.GenerateXorSalt();
        
        _logger.LogInformation("BroadcastService initialized with username: {Username}, OS: {OS}", _username, _os);
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsBroadcasting)
        {
            _logger.LogWarning("Broadcast service is already running");
            return;
        }

        // Linked so that either the caller's token or the Cancel in StopAsync ends the loop.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        
        // Use LongRunning explicitly for the blocking loop
        _broadcastTask = Task.Factory.StartNew(() => BroadcastLoop(_cancellationTokenSource.Token), 
            _cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        
        await Task.CompletedTask;
        
        _logger.LogInformation("Broadcast service started");
    }

    public async Task StopAsync()
    {
        if (!IsBroadcasting)
            return;

        _cancellationTokenSource?.Cancel();
        
        if (_broadcastTask != null)
        {
            try
            {
                // Awaiting lets the loop finish its current pass; the loop breaks on cancellation
                // itself, so this catch mainly covers a task that was cancelled before it started
                // running.
                await _broadcastTask;
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
            }
        }
        
        // Clearing these lets a later StartAsync create a fresh token and task.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _broadcastTask = null;
        
        _logger.LogInformation("Broadcast service stopped");
    }

    public void SetNcStatusProvider(INcStatusProvider provider) => _ncStatusProvider = provider;

    public void SetVolumeStatusProvider(IVolumeStatusProvider provider) => _volumeStatusProvider = provider;

    // Sends one connected, unicast packet to a single endpoint through the shared send path.
    // Returns false without sending when the 500 ms rate limit hasn't expired (unless bypassRateLimit is set)
    // or when the send semaphore stays busy for more than 1 s.
    public Task<bool> BroadcastToAsync(IPEndPoint endpoint, ushort epoch, int packetsLost, string? pairingToken, bool bypassRateLimit = false)
    {
        var now = DateTime.UtcNow;
        // Example: after a unicast send at t=0, a second call at t=400 ms returns false, while one
        // at t=600 ms goes ahead.
        if (!bypassRateLimit && (now - _lastBroadcastTime).TotalMilliseconds <= 500)
            return Task.FromResult(false);
        if (!_broadcastSemaphore.Wait(1000))
        {
            _logger.LogWarning("Broadcast semaphore busy >1s - feedback send skipped");
            return Task.FromResult(false);
        }
        try
        {
            // Marked connected and unicast so the volume tail for this pairing token is included;
            // the timestamp above is only advanced when the send succeeds.
            var packet = CreateBroadcastPacket(true, epoch, packetsLost, true, pairingToken);
            packet.DestinationIp = endpoint.Address.ToString();
            var success = SendBroadcastPacket(packet, endpoint);
            if (success) _lastBroadcastTime = now;
            return Task.FromResult(success);
        }
        finally
        {
            _broadcastSemaphore.Release();
        }
    }

    private void BroadcastLoop(CancellationToken cancellationToken)
    {
        // Set thread name lightly
        if (Thread.CurrentThread.Name == null)
        {
            Thread.CurrentThread.Name = "Jaldaren-Discovery";
        }
        
        ResetNetworkAdapterMetrics();
        long heartbeatCount = 0;

        // Wakes every 250 ms but only sends once more than 1500 ms have passed since the last send
        // of either kind, so periodic broadcasts go out roughly every 1.5 to 1.75 s.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.UtcNow;
                
                // Send broadcast every 1.5 seconds - moderate rate to avoid semaphore contention
                _broadcastSemaphore.Wait(cancellationToken);
                // The wait sits outside this try, so a wait cancelled by the token throws without
                // reaching the Release in finally for a slot it never took.
                try
                {
                    if ((now - _lastBroadcastTime).TotalMilliseconds > 1500)
                    {
                        // Stamped before sending, so a round whose sends all fail still counts and
                        // the next round waits the full interval.
                        _lastBroadcastTime = now;
                        var packet = CreateBroadcastPacket(isConnected: false, epoch: 0, packetsLost: 0, isUnicast: false);
                        
                        // Broadcast to all available network addresses
                        var broadcastAddresses = GetBroadcastAddresses();
                        
                        foreach (var address in broadcastAddresses)
                        {
                            // The same packet object is reused; only DestinationIp changes before
                            // it is serialized again for each address.
                            packet.DestinationIp = address.ToString();
                            var endpoint = new IPEndPoint(address, 37718);
                            SendBroadcastPacket(packet, endpoint);
                        }
                        
                        heartbeatCount++;
                        // At about 1.5 s per round, this logs roughly every 30 s.
                        if (heartbeatCount % 20 == 0)
                        {
                            _logger.LogInformation("[BROADCAST] Discovery heartbeat: {Count} periodic broadcasts sent", heartbeatCount);
                        }
                    }
                }
                finally
                {
                    _broadcastSemaphore.Release();
                }
                
                Thread.Sleep(250);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in broadcast loop");
                // Backs off 1 s after an unexpected error and keeps looping; only cancellation
                // ends the loop.
                Thread.Sleep(1000);
            }
        }
    }


    private bool SendBroadcastPacket(BroadcastPacket packet, IPEndPoint endpoint)
    {
        try
        {
            var bytes = packet.ToBytes();
            // The XOR is applied in place over the whole serialized buffer using the instance
            // salt.
            PacketEncryption.XorBroadcastBuffer(bytes, bytes.Length, _xorSalt);
            _udpClient.Send(bytes, bytes.Length, endpoint);
            
            _logger.LogTrace("Broadcast sent to {Endpoint}", endpoint);
            // Failures are logged and reported as false; the broadcast loop ignores the result,
            // while BroadcastToAsync passes it to its caller.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send broadcast to {Endpoint}", endpoint);
            return false;
        }
    }

    // The advertised protocol version is 4 when the endpoint cannot boost, otherwise 3.
    internal static int AdvertisedProtocolVersion(bool endpointCannotBoost)
    {
        return endpointCannotBoost ? 4 : 3;
    }

    private BroadcastPacket CreateBroadcastPacket(bool isConnected, ushort epoch, int packetsLost, bool isUnicast, string? pairingToken = null)
    {
        // With no provider set, default NcStatus leaves every NC field at its type's default
        // value.
        var ncStatus = _ncStatusProvider?.Current ?? default(NcStatus);
        // The volume tail is only stamped on unicast packets; discovery broadcasts carry none.
        return new BroadcastPacket
        {
            ProtocolVersion = AdvertisedProtocolVersion(_volumeStatusProvider?.EndpointCannotBoost ?? false),
            VolumeTail = isUnicast ? _volumeStatusProvider?.TailFor(pairingToken) : null,
            XorSalt = _xorSalt,
            Username = _username,
            Os = _os,
            IsConnected = isConnected,
            Epoch = epoch,
            PacketsLost = packetsLost,
            PairingToken = pairingToken,
            RequestIdEcho = ncStatus.RequestIdEcho,
            NcEnabled = ncStatus.Enabled,
            NcModel = ncStatus.Model,
            NcPreset = ncStatus.Preset
        };
    }

    private List<IPAddress> GetBroadcastAddresses()
    {
        var addresses = new List<IPAddress>();
        try
        {
            // Only interfaces that are up and are not loopback are used.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            foreach (var networkInterface in interfaces)
            {
                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    var addressBytes = unicast.Address.GetAddressBytes();
                    var maskBytes = unicast.IPv4Mask.GetAddressBytes();
                    var broadcastBytes = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        broadcastBytes[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
                    }
                    addresses.Add(new IPAddress(broadcastBytes));
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get broadcast addresses");
            addresses.Add(IPAddress.Broadcast);
        }
        return addresses;
    }

    private void ResetNetworkAdapterMetrics()
    {
        _logger.LogInformation("Network adapter metric reset requested (not implemented)");
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the loop before disposing the client and semaphore it uses.
        await StopAsync().ConfigureAwait(false);
        _udpClient?.Dispose();
        _broadcastSemaphore?.Dispose();
    }

    public void Dispose()
    {
        // Hands DisposeAsync to SafeFireAndForget with the logger and returns without waiting for
        // it to finish.
        DisposeAsync().SafeFireAndForget(_logger);
    }
}
