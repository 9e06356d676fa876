using System.Text.Json.Serialization;

namespace Jaldaren.Core.Models;

/// <summary>
/// Represents an update manifest containing version and download information.
/// </summary>
public class UpdateManifest
{
    /// <summary>
    /// Gets the update version available for download.
    /// </summary>
    public required Version Version { get; init; }

    /// <summary>
    /// Gets the release date of this update.
    /// </summary>
    public required DateTime ReleaseDate { get; init; }

    /// <summary>
    /// Gets release notes describing what's new in this version.
    /// </summary>
    public required string ReleaseNotes { get; init; }

    /// <summary>
    /// Gets the URL for the full installer download.
    /// </summary>
    public string? FullInstallerUrl { get; init; }

    /// <summary>
    /// Gets the SHA-256 hash of the full installer file.
    /// </summary>
    public string? FullInstallerHash { get; init; }

    /// <summary>
    /// Gets the file size in bytes of the full installer.
    /// </summary>
    public long FullInstallerSize { get; init; }

    /// <summary>
    /// Gets the minimum supported version that can update.
    /// </summary>
    public required Version MinimumSupportedVersion { get; init; }

    /// <summary>
    /// Gets a value indicating whether the update is critical.
    /// </summary>
    public bool IsCritical { get; init; }

    /// <summary>
    /// Gets the digital signature for the update package (if provided).
    /// </summary>
    public string? Signature { get; init; }

    /// <summary>
    /// Gets additional metadata about the update.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new();
}
