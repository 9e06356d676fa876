namespace Jaldaren.Core.Services;

/// <summary>
/// Checks the signed update manifest and installs a verified update.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Returns the update when the verified manifest is newer than the running version, otherwise null
    /// (also when no manifest address is configured); throws when the server cannot be reached or the
    /// manifest is unreadable, and InvalidDataException when its signature does not verify.
    /// </summary>
    Task<UpdateInfo?> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Downloads and verifies the installer, then launches it and exits; false when any step fails.
    /// Progress is reported in percent (0-100).
    /// </summary>
    Task<bool> InstallUpdateAsync(UpdateInfo update, IProgress<double>? progress, CancellationToken cancellationToken = default);
}
