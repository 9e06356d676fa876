namespace Jaldaren.Core.Services;

/// <summary>
/// A newer version found in a verified manifest, with what installing it needs.
/// </summary>
public sealed record UpdateInfo(
    Version Version,
    string? FullInstallerUrl,
    string? FullInstallerHash,
    long FullInstallerSize
);
