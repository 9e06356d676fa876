using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Jaldaren.Core.Services;

/// <summary>
/// Update settings read from configuration ("Updates:ManifestUrl", "Updates:ManifestPublicKey",
/// "Updates:InstallerPublisher"). Without a manifest address no check is made; without a key no manifest
/// is accepted; without a publisher no installer is accepted.
/// </summary>
public sealed class UpdateConfiguration
{
    public UpdateConfiguration(IConfiguration configuration)
    {
        ManifestUrl = configuration["Updates:ManifestUrl"];
        ManifestPublicKey = configuration["Updates:ManifestPublicKey"];
        InstallerPublisher = configuration["Updates:InstallerPublisher"];
    }

    /// <summary>
    /// Address of the manifest JSON; its detached signature (base64) is fetched from this address plus ".sig".
    /// </summary>
    public string? ManifestUrl { get; }

    /// <summary>
    /// Base64 SubjectPublicKeyInfo of the ECDSA key the manifest is signed with.
    /// </summary>
    public string? ManifestPublicKey { get; }

    /// <summary>
    /// Subject common name the installer's Authenticode signer must carry.
    /// </summary>
    public string? InstallerPublisher { get; }

    /// <summary>
    /// The running version (the entry assembly's), compared against the manifest.
    /// </summary>
    public Version CurrentVersion { get; init; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
}
