/*
 * Validates input-volume requests from the phone, applies them to the audio endpoint and then
 * pushes an immediate status update. HandlePacket drops, in order: packets that do not parse;
 * packets with no connection or a disconnected one; packets whose pairing token is empty or does
 * not match; packets from a sender address other than the connection's; and packets over the rate
 * limit. The tracker then decides whether the request is new, a duplicate or rejected. TailFor
 * gives the status builder the echoed request id together with a freshly read volume.
 */
using System.Net;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Services;

/// <summary>
/// Applies phone-requested input volume changes through <see cref="IEndpointVolume"/> and owns
/// <see cref="IVolumeStatusProvider"/> (the heartbeat-ack volume feedback). Requests are validated
/// (token, datagram source, rate limit), applied once per request id, and followed by an immediate
/// status feedback.
/// </summary>
public sealed class InputVolumeControlService : IVolumeStatusProvider
{
    private readonly IEndpointVolume _endpointVolume;
    private readonly INetworkService _network;
    private readonly SlidingWindowRateLimiter _rateLimiter;
    private readonly ILogger<InputVolumeControlService> _logger;
    private readonly NcRequestTracker _tracker = new();

    public InputVolumeControlService(
        IEndpointVolume endpointVolume,
        INetworkService network,
        SlidingWindowRateLimiter rateLimiter,
        ILogger<InputVolumeControlService> logger)
    {
        _endpointVolume = endpointVolume;
        _network = network;
        _rateLimiter = rateLimiter;
        _logger = logger;
    }

    /// <summary>Tail read by the status builder: the echoed request plus a just-read volume.</summary>
    public (uint EchoRequestId, byte CurrentPercent)? TailFor(string? pairingToken)
    {
        // An echo of 0 means the tracker has nothing to echo for this token, so the tail is null.
        uint echo = _tracker.EchoFor(pairingToken);
        if (echo == 0)
        {
            return null;
        }

        // A failed volume read also yields null, so the tail never carries an echo without a
        // volume.
        var percent = _endpointVolume.TryGetVolumePercent();
        return percent is { } value ? (echo, value) : null;
    }

    /// <summary>
    /// CannotBoost is compared with true, so a null value counts as false.
    /// </summary>
    public bool EndpointCannotBoost => _endpointVolume.CannotBoost == true;

    public void HandlePacket(byte[] buffer, int length, IPAddress source, DateTime now)
    {
        var packet = InputVolumeControlPacket.TryParse(buffer, length);
        if (packet is null)
        {
            return;
        }

        var connection = _network.CurrentConnection;
        if (connection is null || !connection.IsConnected)
        {
            return;
        }

        if (string.IsNullOrEmpty(connection.PairingToken) || packet.PairingToken != connection.PairingToken)
        {
            return;
        }

        if (source.ToString() != connection.IpAddress)
        {
            return;
        }

        // The rate limit is spent only after the identity checks pass, so packets from other
        // senders do not use up its budget.
        if (!_rateLimiter.TryAcquire(now))
        {
            return;
        }

        var decision = _tracker.Decide(connection.PairingToken, packet.RequestId, packet.PayloadBits);
        if (decision == NcRequestTracker.Decision.Reject)
        {
            return;
        }

        if (decision == NcRequestTracker.Decision.Duplicate)
        {
            // A repeated request is not applied again; only the status is resent. The send blocks
            // this thread until it completes.
            _network.SendStatusFeedbackNowAsync().GetAwaiter().GetResult();
            return;
        }

        Apply(packet, connection.PairingToken);
    }

    private void Apply(InputVolumeControlPacket packet, string token)
    {
        // The percent is scaled to a 0-1 range for the endpoint, so 75 becomes 0.75f. A null
        // percent skips the set but still commits. If the set fails, nothing is committed and no
        // feedback is sent.
        if (packet.VolumePercent is { } percent && !_endpointVolume.TrySetVolume(percent / 100f))
        {
            _logger.LogDebug("Input volume request not applied - no endpoint");
            return;
        }

        _tracker.Commit(token, packet.RequestId, packet.PayloadBits);
        _network.SendStatusFeedbackNowAsync().GetAwaiter().GetResult();
    }
}
