/*
 * Exercises five small core rules with fixed inputs: per-token ordering of Nc requests, a
 * sliding-window call limit, reading the driver install marker, flattening the stream-start
 * context into telemetry properties, and checking ECDSA manifest signatures. Each test builds its
 * own object or calls a static helper, so the tests share no state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Jaldaren.Core.Services;
using Jaldaren.Core.Telemetry;
using Decision = Jaldaren.Core.Services.NcRequestTracker.Decision;

namespace Jaldaren.Tests.Core;

public sealed class CoreRulesTests
{
    [Fact]
    public void NcRequestTrackerOrdersRequestsPerToken()
    {
        var tracker = new NcRequestTracker();
        // Decide only classifies the request. Commit is what records (token "a", id 5, bits 0x107)
        // as the last applied request.
        Assert.Equal(Decision.Apply, tracker.Decide("a", 5, 0x107));
        tracker.Commit("a", 5, 0x107);

        // Once that request is committed, the same id with the same payload bits is a Duplicate.
        // The same id with other bits, or any lower id, is a Reject, so a replay cannot change
        // what was applied.
        Assert.Equal(Decision.Duplicate, tracker.Decide("a", 5, 0x107));
        Assert.Equal(Decision.Reject, tracker.Decide("a", 5, 0x007));
        Assert.Equal(Decision.Reject, tracker.Decide("a", 4, 0x107));
        // Id 6 is Apply but is never committed, so EchoFor("a") still reports 5. Token "b" keeps
        // its own sequence, and a token with nothing committed echoes 0.
        Assert.Equal(Decision.Apply, tracker.Decide("a", 6, 0x107));
        Assert.Equal(Decision.Apply, tracker.Decide("b", 1, 0x107));
        Assert.Equal((5u, 0u), (tracker.EchoFor("a"), tracker.EchoFor("b")));
    }

    [Fact]
    public void RateLimiterAllowsMaxCallsPerWindow()
    {
        var limiter = new SlidingWindowRateLimiter(2, TimeSpan.FromSeconds(1));
        var start = new DateTime(2025, 1, 1);

        Assert.True(limiter.TryAcquire(start));
        Assert.True(limiter.TryAcquire(start.AddMilliseconds(500)));
        // The limit is two calls per second. At 999 ms both earlier calls are still in the window,
        // so this call is refused. At exactly 1 s the call at 0 ms has left the window. The
        // refused call must not count, or the 500 ms and 999 ms calls would fill the window and
        // the last acquire would fail.
        Assert.False(limiter.TryAcquire(start.AddMilliseconds(999)));
        Assert.True(limiter.TryAcquire(start.AddSeconds(1)));
    }

    [Fact]
    public void InstallMarkerIsReadOnlyFromADwordOfZeroOrOne()
    {
        // The marker is read only when the DWORD is the integer 0 or 1; a string "1", the value 2
        // or no value gives null. The version is kept only when it is a non-blank string, so
        // whitespace or the integer 7 gives a null version.
        Assert.Equal((true, "2.0.0.1"), DriverStatusProbe.InterpretMarker(1, "2.0.0.1"));
        Assert.Equal((false, null), DriverStatusProbe.InterpretMarker(0, "  "));
        Assert.Equal((true, null), DriverStatusProbe.InterpretMarker(1, 7));
        Assert.Null(DriverStatusProbe.InterpretMarker("1", "2.0.0.1"));
        Assert.Null(DriverStatusProbe.InterpretMarker(2, "2.0.0.1"));
        Assert.Null(DriverStatusProbe.InterpretMarker(null, null));
    }

    [Fact]
    public void StreamStartContextFlattensSetMembersInvariantly()
    {
        // A default context yields no properties, so unset members are left out. An empty
        // NetAdapter string is still emitted.
        Assert.Empty(new StreamStartContext().ToProps());

        var context = new StreamStartContext
        {
            NetAdapter = "", NetLinkMbps = 866, WifiSignal = -67, WifiPowerSaving = false, NetProfile = "Private",
            FirewallRulePresent = true, VpnAdapterPresent = false, EndpointDefaultMic = true,
            EndpointVolumePercent = 80, EndpointMuted = false,
        };
        var culture = CultureInfo.CurrentCulture;
        Dictionary<string, string> props;
        try
        {
            // Expecting ASCII "-67" and lowercase "true"/"false" under this culture proves that
            // ToProps formats invariantly. The finally block restores the culture for later code
            // on this thread.
            CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // writes -67 with U+2212
            props = context.ToProps();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(new Dictionary<string, string>
        {
            ["net_adapter"] = "", ["net_link_mbps"] = "866", ["wifi_signal"] = "-67", ["wifi_power_saving"] = "false",
            ["net_profile"] = "Private", ["firewall_rule_present"] = "true", ["vpn_adapter_present"] = "false",
            ["endpoint_default_mic"] = "true", ["endpoint_volume_percent"] = "80", ["endpoint_muted"] = "false",
        }, props);
    }

    [Fact]
    public void ManifestSignatureMustMatchTheBytesAndTheKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = Encoding.UTF8.GetBytes("{\"version\":\"2.1.0\"}");
        // The signature is DER-encoded ECDSA over SHA-256, and the key is a base64
        // SubjectPublicKeyInfo; these are the formats Verify must accept.
        var signature = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Surrounding whitespace in the signature text is tolerated. Changed bytes, a key from
        // another pair, or signature text that is not base64 all return false rather than
        // throwing.
        Assert.True(ManifestSignatureVerifier.Verify(manifest, $" {signature}\n", publicKey));
        Assert.False(ManifestSignatureVerifier.Verify(Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\"}"), signature, publicKey));
        Assert.False(ManifestSignatureVerifier.Verify(manifest, signature, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        Assert.False(ManifestSignatureVerifier.Verify(manifest, "not base64!", publicKey));
    }
}
