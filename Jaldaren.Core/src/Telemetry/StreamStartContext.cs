/*
 * Holds optional network and microphone-endpoint readings taken when a stream starts and turns
 * them into a string map for telemetry, where a missing reading is left out rather than sent as an
 * empty value.
 */
using System.Globalization;

namespace Jaldaren.Core.Telemetry;

/// <summary>
/// Connection-quality and microphone-endpoint details captured when a stream starts, flattened into telemetry properties.
/// </summary>
public sealed record StreamStartContext
{
    public string? NetAdapter { get; init; }
    public long? NetLinkMbps { get; init; }
    public int? WifiSignal { get; init; }
    public bool? WifiPowerSaving { get; init; }
    public string? NetProfile { get; init; }
    public bool? FirewallRulePresent { get; init; }
    public bool? VpnAdapterPresent { get; init; }
    public bool? EndpointDefaultMic { get; init; }
    public int? EndpointVolumePercent { get; init; }
    public bool? EndpointMuted { get; init; }

    /// <summary>
    /// Only values that are set become entries, so an all-null context yields an empty dictionary.
    /// Numbers use the invariant culture, so a WifiSignal of 72 becomes "72" on any locale.
    /// Booleans become lowercase "true" or "false", and strings are copied as they are.
    /// </summary>
    public Dictionary<string, string> ToProps()
    {
        var props = new Dictionary<string, string>();
        if (NetAdapter != null)
            props["net_adapter"] = NetAdapter;
        // A 1000 Mbps link is written as "1000", with no group separators.
        if (NetLinkMbps is { } linkMbps)
            props["net_link_mbps"] = linkMbps.ToString(CultureInfo.InvariantCulture);
        if (WifiSignal is { } wifiSignal)
            props["wifi_signal"] = wifiSignal.ToString(CultureInfo.InvariantCulture);
        if (WifiPowerSaving is { } wifiPowerSaving)
            props["wifi_power_saving"] = wifiPowerSaving ? "true" : "false";
        if (NetProfile != null)
            props["net_profile"] = NetProfile;
        if (FirewallRulePresent is { } firewallRulePresent)
            props["firewall_rule_present"] = firewallRulePresent ? "true" : "false";
        if (VpnAdapterPresent is { } vpnAdapterPresent)
            props["vpn_adapter_present"] = vpnAdapterPresent ? "true" : "false";
        if (EndpointDefaultMic is { } endpointDefaultMic)
            props["endpoint_default_mic"] = endpointDefaultMic ? "true" : "false";
        if (EndpointVolumePercent is { } endpointVolumePercent)
            props["endpoint_volume_percent"] = endpointVolumePercent.ToString(CultureInfo.InvariantCulture);
        if (EndpointMuted is { } endpointMuted)
            props["endpoint_muted"] = endpointMuted ? "true" : "false";
        return props;
    }
}
