/*
 * Stands in for the driver manager when there is no driver. Every query reports the driver as
 * absent, and install and legacy-update requests return a failed DriverInstallResult. Uninstall
 * and the initialization wait report success without doing anything. Each call writes a log entry
 * and returns a completed task; cancellation tokens are accepted but never read. The only state is
 * Status, which changes only through InitializeAsync, so StatusChanged fires at most once, and
 * only if Status was not already NotInstalled.
 */
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Services;

namespace Jaldaren.Client.Services;

/// <summary>
/// No-operation driver manager for running without driver functionality
/// </summary>
public class NoOpDriverManager : IDriverManager
{
    private readonly ILogger<NoOpDriverManager> _logger;

    public NoOpDriverManager(ILogger<NoOpDriverManager> logger)
    {
        _logger = logger;
        // Logged at warning level once per instance, at construction, before any method is called.
        _logger.LogWarning("NoOpDriverManager initialized - driver functionality disabled");
    }

    /// <summary>
    /// Holds the enum's default value until InitializeAsync sets NotInstalled; no other code in
    /// this class writes it.
    /// </summary>
    public DriverStatus Status { get; private set; }

    public event EventHandler<DriverStatusChangedEventArgs>? StatusChanged;

    public Task<bool> IsInstalledAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: IsInstalledAsync called");
        // Like IsRunningAsync and IsDriverLoaded, this reports false without checking anything on
        // the system.
        return Task.FromResult(false);
    }

    public Task<bool> IsRunningAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: IsRunningAsync called");
        return Task.FromResult(false);
    }

    public Task<DriverInstallResult> InstallAsync(string driverPath, CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("NoOp: InstallAsync called - operation not supported");
        // Always a failure result with ErrorCode -1 and no reboot; driverPath is not used.
        return Task.FromResult(new DriverInstallResult
        {
            Success = false,
            ErrorMessage = "Driver installation not supported in no-driver mode",
            RebootRequired = false,
            ErrorCode = -1
        });
    }

    public Task<bool> UninstallAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("NoOp: UninstallAsync called");
        // Reports true, unlike the other actions here, so a caller asking for removal sees success
        // even though nothing was installed.
        return Task.FromResult(true);
    }

    public Task<Version?> GetVersionAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: GetVersionAsync called");
        // A null version is consistent with IsInstalledAsync returning false.
        return Task.FromResult<Version?>(null);
    }

    public Task<bool> CreateRestorePointAsync(string description, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: CreateRestorePointAsync called");
        return Task.FromResult(false);
    }

    public bool IsDriverLoaded()
    {
        _logger.LogInformation("NoOp: IsDriverLoaded called");
        return false;
    }

    private void UpdateStatus(DriverStatus newStatus)
    {
        // Compares before assigning, so a call with the current status raises no event. The old
        // value is captured first so the event args carry both the old and new status, with null
        // as the third argument.
        if (Status != newStatus)
        {
            var previousStatus = Status;
            Status = newStatus;
            StatusChanged?.Invoke(this, new DriverStatusChangedEventArgs(previousStatus, newStatus, null));
        }
    }

    // Legacy driver update methods
    public Task<bool> HasLegacyDriverAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: HasLegacyDriverAsync called");
        return Task.FromResult(false);
    }

    public Task<DriverInstallResult> UpdateFromLegacyAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("NoOp: UpdateFromLegacyAsync called - operation not supported");
        // Mirrors InstallAsync: failure, ErrorCode -1, no reboot.
        return Task.FromResult(new DriverInstallResult
        {
            Success = false,
            ErrorMessage = "Driver update not supported in no-driver mode",
            RebootRequired = false,
            ErrorCode = -1
        });
    }

    /// <summary>
    /// Waits for initialization to complete (no-op)
    /// </summary>
    public Task<bool> WaitForInitializationAsync()
    {
        _logger.LogInformation("NoOp: WaitForInitializationAsync called - returning true immediately");
        // Completes at once with true, so callers waiting on initialization are never held.
        return Task.FromResult(true);
    }

    /// <summary>
    /// Initializes the driver status checking (no-op)
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("NoOp: InitializeAsync called - setting status to NotInstalled");
        // The only caller of UpdateStatus. On a second call Status already equals NotInstalled, so
        // no event fires.
        UpdateStatus(DriverStatus.NotInstalled);
        return Task.CompletedTask;
    }
}
