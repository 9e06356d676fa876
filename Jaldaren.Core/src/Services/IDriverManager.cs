/*
 * Declares the driver's install lifecycle as an async contract: a status query with a change
 * event, install and uninstall, version lookup, restore points and moving off the legacy driver.
 */
namespace Jaldaren.Core.Services;

/// <summary>
/// Installation state of the driver: detection, install, uninstall and update from the legacy driver.
/// </summary>
public interface IDriverManager
{
    DriverStatus Status { get; }
    event EventHandler<DriverStatusChangedEventArgs>? StatusChanged;
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<bool> WaitForInitializationAsync();
    Task<bool> IsInstalledAsync(CancellationToken cancellationToken = default);
    Task<bool> IsRunningAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Install and the legacy update both return a DriverInstallResult instead of a bool, unlike
    /// uninstall and restore-point creation.
    /// </summary>
    Task<DriverInstallResult> InstallAsync(string driverPath, CancellationToken cancellationToken = default);
    Task<bool> UninstallAsync(CancellationToken cancellationToken = default);
    Task<Version?> GetVersionAsync(CancellationToken cancellationToken = default);
    Task<bool> CreateRestorePointAsync(string description, CancellationToken cancellationToken = default);
    /// <summary>
    /// Along with Status, this is one of only two synchronous members.
    /// </summary>
    bool IsDriverLoaded();
    Task<bool> HasLegacyDriverAsync(CancellationToken cancellationToken = default);
    Task<DriverInstallResult> UpdateFromLegacyAsync(CancellationToken cancellationToken = default);
}
