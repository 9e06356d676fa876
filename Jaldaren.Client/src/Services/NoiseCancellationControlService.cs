/*
 * Validates noise-cancellation requests from the phone, applies them to the DeepFilterNet settings
 * and reports the resulting state. HandlePacket runs a gate sequence before the tracker decides
 * what happens to the request: the packet must parse, the connection must be live, the pairing
 * token must be non-empty and match, the sender address must match, and the rate limit must allow
 * it. Current turns the live settings into the wire status: the enabled flag, a model byte, a
 * preset derived from the attenuation limit and post-filter beta, and the request id echoed for
 * the current token.
 */
using System.Net;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;

namespace Jaldaren.Client.Services;

/// <summary>
/// Applies phone-requested noise-cancellation changes through
/// <see cref="DeepFilterNetSettingsService.ApplyPatchAsync"/> and owns <see cref="INcStatusProvider"/>
/// (the heartbeat-ack tail). Requests pass validation (token, datagram source, rate limit) before an
/// idempotent once-only application, followed by an immediate status feedback.
/// </summary>
public sealed class NoiseCancellationControlService : INcStatusProvider
{
    private readonly DeepFilterNetSettingsService _settings;
    private readonly INetworkService _network;
    private readonly SlidingWindowRateLimiter _rateLimiter;
    private readonly NcRequestTracker _tracker = new();

    public NoiseCancellationControlService(
        DeepFilterNetSettingsService settings,
        INetworkService network,
        SlidingWindowRateLimiter rateLimiter)
    {
        _settings = settings;
        _network = network;
        _rateLimiter = rateLimiter;
    }

    public NcStatus Current
    {
        get
        {
            var settings = _settings.CurrentSettings;
            // The model byte is 1 only for LowLatency, and every other model type reports 0. With
            // no connection, EchoFor receives a null token.
            return new NcStatus(
                RequestIdEcho: _tracker.EchoFor(_network.CurrentConnection?.PairingToken),
                Enabled: settings.Enabled,
                Model: (byte)(settings.ModelType == DeepFilterNetModelType.LowLatency ? 1 : 0),
                Preset: NoiseReductionPresets.FromValues(settings.AttenuationLimit, settings.PostFilterBeta));
        }
    }

    public void HandlePacket(byte[] buffer, int length, IPAddress source, DateTime now)
    {
        var packet = NcControlPacket.TryParse(buffer, length);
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

        // The rate limiter is checked after authentication, so stray or foreign packets cannot
        // exhaust it.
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
            // A duplicate gets fresh feedback without being applied again, so a resent request
            // still receives a reply that shows the current state.
            _network.SendStatusFeedbackNowAsync().GetAwaiter().GetResult();
            return;
        }

        Apply(packet, connection.PairingToken);
    }

    private void Apply(NcControlPacket packet, string token)
    {
        (float AttenuationLimit, float PostFilterBeta)? presetValues =
            packet.Preset.HasValue ? NoiseReductionPresets.ValuesFor(packet.Preset.Value) : null;

        // A preset maps to both the attenuation limit and the post-filter beta. A null argument
        // leaves that setting unchanged. ApplyPatchAsync clamps the values and persists only on a
        // real change. Model byte 1 selects LowLatency, and any other value selects Standard.
        _settings.ApplyPatchAsync(
                enabled: packet.Enabled,
                modelType: packet.Model.HasValue
                    ? packet.Model.Value == 1
                        ? DeepFilterNetModelType.LowLatency
                        : DeepFilterNetModelType.Standard
                    : null,
                attenuationLimit: presetValues?.AttenuationLimit,
                postFilterBeta: presetValues?.PostFilterBeta)
            .GetAwaiter().GetResult();

        // The patch result, which reports whether saving succeeded, is ignored: the request is
        // committed and feedback is sent either way. Committing comes before the feedback because
        // Current takes its echo from this tracker.
        _tracker.Commit(token, packet.RequestId, packet.PayloadBits);
        _network.SendStatusFeedbackNowAsync().GetAwaiter().GetResult();
    }
}
