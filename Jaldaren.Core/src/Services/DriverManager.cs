/*
 * Tracks and changes the state of a virtual audio driver by wrapping a status probe in a cache and
 * by launching an external installer executable with elevation. Status reads go through
 * GetCachedStatusAsync, which reuses a snapshot for the expiration window and holds off new probes
 * for the same window after a failure. ApplyStatusAsync then maps the snapshot onto the shared
 * _status field and reopens the driver connection when the status moves from Error to
 * InstalledAndActive. Every status change goes through UpdateStatus, which raises StatusChanged
 * only when the value really changes. Install, uninstall and legacy-update runs invalidate the
 * cache after the installer exits so the next read probes again. InitializeAsync performs the
 * first read once and publishes its outcome through a one-shot completion task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Telemetry;

namespace Jaldaren.Core.Services
{
    /// <summary>
    /// Manages the Jaldaren Virtual Audio Driver - installation, status, and control
    /// </summary>
    public class DriverManager : IDriverManager
    {
        private readonly ILogger<DriverManager> _logger;
        private readonly IDriverService _driverService;
        private readonly ITelemetryService _telemetry;
        private readonly IDriverStatusProbe _probe;
        /// <summary>
        /// Last status applied through UpdateStatus. Status, IsDriverLoaded and the IsRunningAsync
        /// fallback read it directly, and it stays Unknown until the first status read or installer
        /// run.
        /// </summary>
        private DriverStatus _status = DriverStatus.Unknown;

        // SemaphoreSlim for cache access (replaces lock to avoid awaiting inside lock)
        private readonly SemaphoreSlim _statusCacheLock = new SemaphoreSlim(1, 1);
        // Serializes service-recovery reconnects when several pollers collapse to one
        private readonly SemaphoreSlim _reconnectLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last successful snapshot with its capture time. It is null before the first success and
        /// after InvalidateCache, and null forces the next read to call the probe.
        /// </summary>
        private DriverStatusCache? _statusCache;
        // Tracks whether the last status lookup failed (becomes true) or recovered
        // (becomes false), so the lookup-failure warning is logged once per failure.
        private bool _statusLookupFailing;
        /// <summary>
        /// GetCachedStatusAsync uses this value twice: as the maximum age of a cached snapshot, and
        /// as the minimum wait after a failed probe before it probes again.
        /// </summary>
        private readonly TimeSpan _cacheExpiration;

        // Lazy initialization fields
        private bool _isInitialized = false;
        /// <summary>
        /// Lets only one caller at a time run the check-then-initialize sequence in
        /// InitializeAsync. The second _isInitialized check inside it stops a waiting caller from
        /// repeating the work.
        /// </summary>
        private readonly SemaphoreSlim _initializationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Completes once: true after a successful InitializeAsync, false after one that threw.
        /// TrySetResult ignores later attempts, so a false result stays even if a later call
        /// succeeds. RunContinuationsAsynchronously keeps awaiters from running inline inside
        /// TrySetResult while the initialization lock is still held.
        /// </summary>
        private readonly TaskCompletionSource<bool> _initializationComplete = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// With MinValue, UtcNow minus this value is far larger than any expiration, so the
        /// throttle never blocks a probe until a real failure has been recorded. InvalidateCache
        /// restores MinValue for the same reason.
        /// </summary>
        private DateTime _lastFailedFetch = DateTime.MinValue;

        /// <summary>
        /// statusCacheExpiration replaces the 30-second window, and both the cache age limit and
        /// the failure throttle follow it.
        /// </summary>
        public DriverManager(
            ILogger<DriverManager> logger,
            IDriverService driverService,
            ITelemetryService telemetry,
            IDriverStatusProbe probe,
            TimeSpan? statusCacheExpiration = null)
        {
            _logger = logger;
            _driverService = driverService;
            _telemetry = telemetry;
            _probe = probe;
            _cacheExpiration = statusCacheExpiration ?? TimeSpan.FromSeconds(30);  // Cache for 30 seconds
        }

        /// <summary>
        /// Applies a driver status read to <see cref="Status"/>: legacy driver and
        /// report-only errors become <see cref="DriverStatus.Error"/>, driver +
        /// audio device present becomes <see cref="DriverStatus.InstalledAndActive"/>,
        /// driver without its audio device becomes <see cref="DriverStatus.NotInstalled"/>.
        /// When the driver recovers from Error to Installed the driver connection is
        /// restored, since the driver window closes (killing the connection) when the
        /// driver became unusable and nothing else reconnects afterwards.
        /// </summary>
        private async Task ApplyStatusAsync(DriverStatusCache? statusData, CancellationToken cancellationToken)
        {
            // Captured before any UpdateStatus below, so the reconnect check compares the status
            // on entry with the one just applied.
            var wasError = _status == DriverStatus.Error;

            if (statusData == null)
            {
                // Do not report "driver not installed" when the status lookup itself
                // failed (e.g. MicSwitchService stopped/stuck) - the driver may well be
                // installed, we just could not ask.
                UpdateStatus(DriverStatus.Error, "Unable to determine driver status because the status lookup failed.");
            }
            else if (statusData.LegacyDriverPresent)
            {
                // Legacy driver detected, user needs to update
                _logger.LogWarning("Legacy driver detected. User will need to update to the new driver.");
                UpdateStatus(DriverStatus.Error, "Legacy driver detected. Please update to the new Jaldaren driver.");
            }
            else if (statusData.DriverPresent && statusData.DevicePresent)
            {
                // Both flags are required. A driver without its audio device falls through to
                // NotInstalled, the same as a missing driver.
                UpdateStatus(DriverStatus.InstalledAndActive);
            }
            else
            {
                UpdateStatus(DriverStatus.NotInstalled);
            }

            // Only an Error-to-InstalledAndActive move reconnects. Example: a null read sets
            // Error, and a later read with driver and device present triggers ConnectAsync. A move
            // from NotInstalled, or a call that was already at InstalledAndActive, does not.
            if (wasError && _status == DriverStatus.InstalledAndActive)
            {
                await ConnectAfterRecoveryAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Connects to the driver after a recovery transition, serialized so that
        /// several status pollers seeing the same transition produce one reconnect
        /// (a second connect would replace the already-open browser window).
        /// </summary>
        private async Task ConnectAfterRecoveryAsync(CancellationToken cancellationToken)
        {
            // Fast path with no locking: when the driver is already connected there is no need to
            // wait on the gate.
            if (_driverService.IsConnected)
            {
                return;
            }

            // A cancelled wait throws here, before the try, so finally releases only a gate that
            // was actually acquired. The exception then propagates out through ApplyStatusAsync.
            await _reconnectLock.WaitAsync(cancellationToken);
            try
            {
                // Re-check after winning the gate: another poller may already have opened
                // the connection while this one waited, and a second connect would
                // replace the window that poller just opened.
                if (_driverService.IsConnected)
                {
                    return;
                }

                _logger.LogInformation("Driver status recovered to Installed - connecting to the driver");
                // A failed connection shows up either as a false result or as an exception. Both
                // are only logged, and neither reaches the status pollers.
                var reconnected = await _driverService.ConnectAsync(cancellationToken);
                _logger.LogInformation("Connection after driver-status recovery: {Result}",
                    reconnected ? "connected" : "failed");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Connecting to the driver after status recovery failed");
            }
            finally
            {
                _reconnectLock.Release();
            }
        }

        /// <summary>
        /// Logs a status-lookup failure. The warning is emitted only once per failure:
        /// logging then becomes edge-triggered (failure-to-recovery, recovery-to-failure),
        /// so a persistently unavailable subsystem does not flood the log while short
        /// flaps are still captured. Callers wrap this in their own best-effort
        /// handling, so it does not rethrow.
        /// </summary>
        private void NoteLookupFailure(Exception? ex)
        {
            // A recovery clears the flag (GetCachedStatusAsync), so a failure here is
            // always a new failure run - log it.
            if (_statusLookupFailing)
            {
                // Repeated failures while the flag is set are silent. For example, three failed
                // probes in a row produce a single warning, and only a successful probe in
                // GetCachedStatusAsync re-arms the warning.
                return;
            }

            _statusLookupFailing = true;
            if (ex == null)
            {
                _logger.LogWarning("Driver status could not be determined");
            }
            else
            {
                _logger.LogWarning(ex, "Driver status lookup failed");
            }
        }

        /// <inheritdoc />
        public Task<bool> WaitForInitializationAsync()
        {
            // Returns the shared one-shot task and does not start initialization itself. Awaiting
            // it before any InitializeAsync call waits until some caller runs one.
            return _initializationComplete.Task;
        }

        /// <inheritdoc />
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Unsynchronized fast path for the common case where initialization is already
                // done; the check is repeated under the lock below.
                if (_isInitialized)
                {
                    _logger.LogTrace("Driver manager already initialized");
                    return;
                }

                // A cancelled wait here goes to the outer catch, which sets Error and completes
                // the initialization task with false even though no lookup ran.
                await _initializationLock.WaitAsync(cancellationToken);
                try
                {
                    if (_isInitialized)
                    {
                        return;
                    }

                    _logger.LogInformation("Initializing driver manager (lazy)");

                    // Get driver status from MicSwitchService
                    var statusData = await GetCachedStatusAsync(cancellationToken);

                    _logger.LogInformation("GetCachedStatusAsync returned: statusData={StatusData}, DriverPresent={DriverPresent}, LegacyDriverPresent={LegacyDriverPresent}",
                        statusData != null, statusData?.DriverPresent, statusData?.LegacyDriverPresent);

                    // A null read becomes Error here rather than NotInstalled; a null comes from a
                    // probe that threw, returned nothing or was throttled.
                    await ApplyStatusAsync(statusData, cancellationToken);

                    // Update telemetry with driver version
                    if (statusData?.DriverVersion != null)
                    {
                        _telemetry.SetDriverVersion(statusData.DriverVersion);
                    }

                    // Status telemetry is sent only from this path, so it goes out once per
                    // successful initialization and not on later polls.
                    TrackDriverStatus(statusData);

                    // The flag is set before TrySetResult, so a caller woken by the task already
                    // sees initialization as done.
                    _isInitialized = true;
                    _initializationComplete.TrySetResult(true);
                }
                finally
                {
                    _initializationLock.Release();
                }
            }
            catch (Exception ex)
            {
                // Any failure inside lands here, including cancellation and exceptions from
                // ApplyStatusAsync or its reconnect wait. _isInitialized stays false, so a later
                // call tries again, but the completion task already holds false.
                _logger.LogError(ex, "Error during driver manager initialization");
                UpdateStatus(DriverStatus.Error, "Unable to initialize driver status because the status lookup failed.");
                _initializationComplete.TrySetResult(false);
                throw;
            }
        }

        /// <summary>
        /// Last applied status; no lookup is made. IsInstalledAsync or IsRunningAsync refresh it.
        /// </summary>
        public DriverStatus Status => _status;

        /// <summary>
        /// Raised synchronously by UpdateStatus on whichever thread changed the status, including
        /// during install runs and status polls. An exception thrown by a handler propagates into
        /// UpdateStatus's caller.
        /// </summary>
        public event EventHandler<DriverStatusChangedEventArgs>? StatusChanged;

        /// <summary>
        /// Gets cached driver status or fetches fresh if expired.
        /// Query strategy is owned by <see cref="IDriverStatusProbe"/> - this
        /// class only handles caching and throttling.
        /// </summary>
        private async Task<DriverStatusCache?> GetCachedStatusAsync(CancellationToken cancellationToken = default)
        {
            // Held across the whole lookup, including the synchronous probe call. Concurrent
            // callers therefore queue, and those behind a fresh fetch get its cached result
            // instead of probing again.
            await _statusCacheLock.WaitAsync(cancellationToken);
            try
            {
                // Return cached data if still fresh
                if (_statusCache != null && DateTime.UtcNow - _statusCache.Timestamp < _cacheExpiration)
                {
                    // Fresh hit. With the 30-second default, a snapshot taken at time T is
                    // returned unchanged until T+30 s; the first call at or after T+30 s falls
                    // through to the throttle check and a new probe.
                    _logger.LogTrace("Using cached driver status (age: {Age}ms)",
                        (DateTime.UtcNow - _statusCache.Timestamp).TotalMilliseconds);
                    return _statusCache;
                }

                // Throttle retries if the last attempt failed
                if (DateTime.UtcNow - _lastFailedFetch < _cacheExpiration)
                {
                    // Reached only when there is no fresh cache. After a failed probe at time T,
                    // every call before T+30 s returns null without probing, and callers treat
                    // that as a failed lookup. A stale cached snapshot is not returned in this
                    // window.
                    _logger.LogTrace("Skipping driver status fetch (last attempt failed recently)");
                    return null;
                }

                _logger.LogDebug("Fetching fresh driver status");

                DriverStatusSnapshot? snapshot;
                try
                {
                    // Read is synchronous and runs on the caller's thread while the cache gate is
                    // held.
                    snapshot = _probe.Read();
                }
                catch (Exception ex)
                {
                    // Both failure paths record _lastFailedFetch so the throttle applies. Neither
                    // path touches _statusCache, so an older snapshot stays but is too old to be
                    // returned.
                    NoteLookupFailure(ex);
                    _lastFailedFetch = DateTime.UtcNow;
                    return null;
                }

                if (snapshot == null)
                {
                    // Lookup reported its outcome but nothing came back
                    // (query failed or timed out) - same as Catch
                    NoteLookupFailure(null);
                    _lastFailedFetch = DateTime.UtcNow;
                    return null;
                }

                // A successful probe ends a failure run: the flag is cleared here under the cache
                // gate and one recovery line is logged, which re-arms the warning in
                // NoteLookupFailure.
                if (_statusLookupFailing)
                {
                    _statusLookupFailing = false;
                    _logger.LogInformation("Driver status lookup recovered");
                }
                // A new object replaces the cache rather than being updated in place, so a caller
                // still holding an earlier snapshot keeps consistent values.
                _statusCache = new DriverStatusCache
                {
                    Timestamp = DateTime.UtcNow,
                    DriverPresent = snapshot.DriverPresent,
                    LegacyDriverPresent = snapshot.LegacyDriverPresent,
                    DevicePresent = snapshot.DevicePresent,
                    DriverVersion = snapshot.DriverVersion
                };

                _logger.LogTrace("Cached driver status: Driver={Driver}, Legacy={Legacy}, Device={Device}",
                    _statusCache.DriverPresent, _statusCache.LegacyDriverPresent, _statusCache.DevicePresent);
                return _statusCache;
            }
            finally
            {
                _statusCacheLock.Release();
            }
        }

        /// <summary>
        /// Snapshot copy plus capture time. Timestamp is set from UtcNow and compared against
        /// UtcNow, so local time-zone changes do not affect the cache age.
        /// </summary>
        private class DriverStatusCache
        {
            public DateTime Timestamp { get; set; }
            public bool DriverPresent { get; set; }
            public bool LegacyDriverPresent { get; set; }
            public bool DevicePresent { get; set; }
            public string? DriverVersion { get; set; }
        }

        /// <summary>
        /// Returns whether a present, non-legacy driver exists and also refreshes Status. The two
        /// can differ: a driver present without its device returns true while Status becomes
        /// NotInstalled.
        /// </summary>
        public async Task<bool> IsInstalledAsync(CancellationToken cancellationToken = default)
        {
            // Ensure initialized (lazy load)
            if (!_isInitialized)
            {
                // The first call runs initialization, which already reads status, so the read
                // below usually hits that fresh cache. An exception from initialization reaches
                // the caller, because this call is outside the try.
                await InitializeAsync(cancellationToken);
            }

            _logger.LogTrace("Checking if driver is installed");

            // Update status cache with fresh data
            try
            {
                // Throttled or failed reads return null without throwing and drop through to the
                // Error path below.
                var statusData = await GetCachedStatusAsync(cancellationToken);
                if (statusData != null)
                {
                    await ApplyStatusAsync(statusData, cancellationToken);

                    // Return true if driver is present and NOT a legacy driver
                    var isInstalled = !statusData.LegacyDriverPresent && statusData.DriverPresent;
                    _logger.LogTrace("Driver installed status: {IsInstalled}", isInstalled);
                    return isInstalled;
                }
            }
            catch (Exception ex)
            {
                // Best-effort refresh; a failed lookup is handled below
                NoteLookupFailure(ex);
            }

            // No status obtained - do not leave the app claiming "not installed"
            // when the status lookup failed (e.g. MicSwitchService stuck/stopped).
            await ApplyStatusAsync(null, cancellationToken);
            // Reached for a null read or an exception. Status is set to Error first, and false
            // here means "not confirmed installed", not "not installed".
            return false;
        }

        /// <summary>
        /// Unlike IsInstalledAsync, this does not initialize and does not set Error on a failed
        /// read. A null or failing read leaves Status unchanged and the answer comes from Status.
        /// </summary>
        public async Task<bool> IsRunningAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogTrace("Checking if driver is running");

            // Check driver status directly from MicSwitchService
            try
            {
                var statusData = await GetCachedStatusAsync(cancellationToken);
                if (statusData != null)
                {
                    await ApplyStatusAsync(statusData, cancellationToken);

                    // Driver is running if it's present AND device is present
                    var isRunning = statusData.DriverPresent && statusData.DevicePresent;
                    _logger.LogTrace("Driver running status: {IsRunning} (Driver={Driver}, Device={Device})",
                        isRunning, statusData.DriverPresent, statusData.DevicePresent);
                    return isRunning;
                }
            }
            catch (Exception ex)
            {
                // Best-effort check; fall back to the last known status below
                NoteLookupFailure(ex);
            }

            // Fallback to last known status
            return _status == DriverStatus.InstalledAndActive;
        }

        /// <summary>
        /// Invalidates the driver status cache (call after install/uninstall)
        /// </summary>
        private void InvalidateCache()
        {
            // Clearing both the cache and the failure time makes the next GetCachedStatusAsync
            // call probe at once, even if a probe failed moments earlier.
            _statusCache = null;
            _lastFailedFetch = DateTime.MinValue;
            _logger.LogTrace("Driver status cache invalidated");
        }

        public async Task<DriverInstallResult> InstallAsync(string driverPath, CancellationToken cancellationToken = default)
        {
            // Telemetry is sent for every returned result, but a cancellation rethrown by
            // InstallCoreAsync skips it.
            var result = await InstallCoreAsync(driverPath, cancellationToken);
            TrackDriverInstallResult(result);
            return result;
        }

        /// <summary>
        /// driverPath is only logged; the installer actually run comes from GetDriverInstallerPath.
        /// </summary>
        private async Task<DriverInstallResult> InstallCoreAsync(string driverPath, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Installing driver from: {DriverPath}", driverPath);

            try
            {
                // JaldarenDriver.exe is located in Resources subfolder
                var driverInstallerPath = GetDriverInstallerPath();

                // A missing installer returns before any status change, so Status keeps its
                // previous value.
                if (!File.Exists(driverInstallerPath))
                {
                    _logger.LogError("JaldarenDriver.exe not found at: {Path}", driverInstallerPath);
                    return new DriverInstallResult
                    {
                        Success = false,
                        ErrorMessage = "Driver installer not found. Please reinstall the application."
                    };
                }

                // Verb only takes effect with UseShellExecute set. On Windows, "runas" asks for
                // elevation, and declining that prompt throws the Win32Exception handled below.
                var startInfo = new ProcessStartInfo
                {
                    FileName = driverInstallerPath,
                    // --no-telemetry: when invoked from the Jaldaren app, the app
                    // records the telemetry (via the IPC map) instead, so telemetry
                    // is attributed to the app's userId/shareCode.
                    Arguments = "install --no-telemetry",
                    UseShellExecute = true,
                    Verb = OperatingSystem.IsWindows() ? "runas" : "",  // Run as administrator (Unix takes no verb but "open")
                    CreateNoWindow = true
                };

                // Set before launching, so listeners see Installing during the elevation prompt
                // and while the installer runs.
                UpdateStatus(DriverStatus.Installing);

                using var process = Process.Start(startInfo);

                // With shell execution, Process.Start can return null when no new process handle
                // is obtained; that is treated as a failed launch.
                if (process == null)
                {
                    _logger.LogError("Failed to start driver installer process");
                    UpdateStatus(DriverStatus.NotInstalled, "Failed to start driver installer");
                    return new DriverInstallResult
                    {
                        Success = false,
                        ErrorMessage = "Failed to start driver installer"
                    };
                }

                // Cancelling ends only this wait, not the installer process. The
                // OperationCanceledException catch below then sets NotInstalled whatever the
                // installer goes on to do.
                await process.WaitForExitAsync(cancellationToken);

                var exitCode = process.ExitCode;
                _logger.LogInformation("Driver installer exited with code: {ExitCode}", exitCode);

                // Invalidate cache to force re-check of driver status
                InvalidateCache();

                // Exit codes follow Windows system error numbers. Only 0 and 3010 count as
                // success, and every failure sets NotInstalled with a message passed to
                // StatusChanged.
                switch (exitCode)
                {
                    case 0:
                        UpdateStatus(DriverStatus.InstalledAndActive);
                        return new DriverInstallResult { Success = true, RebootRequired = false };

                    case 3010: // ERROR_SUCCESS_REBOOT_REQUIRED
                        // Don't immediately set RebootRequired
                        // Let verification determine the actual status
                        var verifyStatus = await GetCachedStatusAsync(cancellationToken);
                        // The cache was just invalidated, so this read probes at once. Driver and
                        // device must both be present to avoid RestartRequired.
                        if (verifyStatus?.DriverPresent == true && verifyStatus.DevicePresent)
                        {
                            // Driver actually worked without reboot
                            UpdateStatus(DriverStatus.InstalledAndActive);
                        }
                        else
                        {
                            // Driver still needs reboot
                            UpdateStatus(DriverStatus.RestartRequired, "Driver installed. A system restart is required to finish setup.");
                        }
                        // RebootRequired stays true even when verification found the driver
                        // working.
                        return new DriverInstallResult
                        {
                            Success = true,
                            RebootRequired = true,
                            ErrorCode = exitCode,
                            ErrorMessage = "Driver installed successfully. A system restart is required."
                        };

                    case 1223: // ERROR_CANCELLED
                        UpdateStatus(DriverStatus.NotInstalled, "Installation cancelled by user");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = exitCode,
                            ErrorMessage = "Installation cancelled by user"
                        };

                    case 2: // ERROR_FILE_NOT_FOUND
                        UpdateStatus(DriverStatus.NotInstalled, "Driver files not found");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = exitCode,
                            ErrorMessage = "Driver files not found"
                        };

                    case 3: // ERROR_PATH_NOT_FOUND
                        UpdateStatus(DriverStatus.NotInstalled, "Driver installation failed");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = exitCode,
                            ErrorMessage = "Driver installation failed. Please check the logs for details."
                        };

                    case 5: // ERROR_ACCESS_DENIED
                        UpdateStatus(DriverStatus.NotInstalled, "Access denied");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = exitCode,
                            ErrorMessage = "Access denied. Please run as administrator."
                        };

                    case 87: // ERROR_INVALID_PARAMETER
                        UpdateStatus(DriverStatus.NotInstalled, "Invalid arguments");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = exitCode,
                            ErrorMessage = "Invalid arguments passed to driver installer"
                        };

                    // Any unlisted code ends here, with the raw code kept in ErrorCode and in the
                    // message.
                    default:
                        UpdateStatus(DriverStatus.NotInstalled, $"Installation failed with code {exitCode}");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = exitCode,
                            ErrorMessage = $"Driver installation failed with error code {exitCode}"
                        };
                }
            }
            catch (OperationCanceledException)
            {
                // Logged as a cancellation and rethrown, so InstallAsync sends no install
                // telemetry for it.
                _logger.LogInformation("Driver installation cancelled");
                UpdateStatus(DriverStatus.NotInstalled, "Installation cancelled");
                throw;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // UAC prompt cancelled - Process.Start/elevated launch throws Win32Exception(1223)
                _logger.LogInformation("Driver installation cancelled at the UAC prompt");
                // Caught before the general handler, so a declined elevation prompt returns
                // ErrorCode 1223, the same shape as an installer exit of 1223.
                UpdateStatus(DriverStatus.NotInstalled, "Installation cancelled by user");
                return new DriverInstallResult
                {
                    Success = false,
                    ErrorCode = 1223,
                    ErrorMessage = "Installation cancelled by user"
                };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a path or launch error, sets NotInstalled and returns
                // the exception text instead of throwing.
                _logger.LogError(ex, "Error during driver installation");
                UpdateStatus(DriverStatus.NotInstalled, ex.Message);
                return new DriverInstallResult
                {
                    Success = false,
                    ErrorMessage = "Installation error: " + ex.Message
                };
            }
        }

        public async Task<bool> UninstallAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Uninstalling driver");

            try
            {
                var driverInstallerPath = GetDriverInstallerPath();

                // A missing installer sets NotInstalled and returns false without launching
                // anything.
                if (!File.Exists(driverInstallerPath))
                {
                    _logger.LogError("JaldarenDriver.exe not found at: {Path}", driverInstallerPath);
                    UpdateStatus(DriverStatus.NotInstalled, "Driver installer not found");
                    return false;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = driverInstallerPath,
                    Arguments = "remove",
                    UseShellExecute = true,
                    Verb = OperatingSystem.IsWindows() ? "runas" : "",  // Run as administrator (Unix takes no verb but "open")
                    CreateNoWindow = true
                };

                UpdateStatus(DriverStatus.Uninstalling);

                using var process = Process.Start(startInfo);

                if (process == null)
                {
                    _logger.LogError("Failed to start driver uninstaller process");
                    return false;
                }

                // As in install, cancelling stops only the wait; the catch below then sets
                // InstalledAndActive.
                await process.WaitForExitAsync(cancellationToken);

                var exitCode = process.ExitCode;
                _logger.LogInformation("Driver uninstaller exited with code: {ExitCode}", exitCode);

                // Invalidate cache to force re-check of driver status
                InvalidateCache();

                // True is returned for 0, 3010 and 2, and each of these sets NotInstalled. Code
                // 1223 re-reads the real state. The remaining codes only log.
                switch (exitCode)
                {
                    case 0:
                        UpdateStatus(DriverStatus.NotInstalled);
                        return true;

                    case 3010: // ERROR_SUCCESS_REBOOT_REQUIRED
                        UpdateStatus(DriverStatus.NotInstalled);
                        _logger.LogInformation("Driver uninstalled successfully. A system restart is required.");
                        return true; // Uninstall succeeded, reboot is optional for driver removal

                    case 1223: // ERROR_CANCELLED
                        _logger.LogInformation("Uninstallation cancelled by user");
                        // The cache was just invalidated, so this re-read probes fresh and applies
                        // the real status over Uninstalling.
                        await IsInstalledAsync(cancellationToken);
                        return false;

                    case 2: // ERROR_FILE_NOT_FOUND
                        _logger.LogWarning("Driver not found during uninstallation");
                        UpdateStatus(DriverStatus.NotInstalled);
                        return true; // Consider it success if not installed

                    case 4: // FAIL - actual uninstall failure
                        _logger.LogError("Driver uninstallation failed");
                        return false;

                    case 5: // ERROR_ACCESS_DENIED
                        _logger.LogError("Access denied during uninstallation");
                        return false;

                    case 87: // ERROR_INVALID_PARAMETER
                        _logger.LogError("Invalid arguments passed to driver uninstaller");
                        return false;

                    default:
                        _logger.LogError("Driver uninstallation failed with error code {ExitCode}", exitCode);
                        return false;
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Driver uninstallation cancelled");
                UpdateStatus(DriverStatus.InstalledAndActive);  // Revert to installed state
                throw;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // UAC prompt cancelled - Process.Start/elevated launch throws Win32Exception(1223)
                _logger.LogInformation("Uninstallation cancelled at the UAC prompt");
                // The cache was not invalidated on this path, so the re-read may reuse a snapshot
                // younger than the expiration window.
                await IsInstalledAsync(cancellationToken);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during driver uninstallation");
                return false;
            }
        }

        /// <summary>
        /// Reads through the cache without initializing and without changing Status. Returns null
        /// when the read fails, the driver is absent or the version text does not parse.
        /// </summary>
        public async Task<Version?> GetVersionAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogTrace("Getting driver version");

            try
            {
                // Get cached driver status which includes the driver version
                var statusData = await GetCachedStatusAsync(cancellationToken);
                if (statusData != null && statusData.DriverPresent && !string.IsNullOrEmpty(statusData.DriverVersion))
                {
                    var versionString = statusData.DriverVersion;

                    // Parse format: "JaldarenDriver v1.0.0.44, Audio device: JaldarenDriver (Active)"
                    var parts = versionString.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && Version.TryParse(parts[1].TrimStart('v'), out var extractedVersion))
                    {
                        _logger.LogTrace("Driver version: {Version} (extracted from: {FullVersion})", extractedVersion, versionString);
                        return extractedVersion;
                    }
                    else if (Version.TryParse(versionString, out var version))
                    {
                        _logger.LogTrace("Driver version: {Version}", version);
                        return version;
                    }
                    else
                    {
                        // An unparseable string falls through to the null return below after this
                        // warning.
                        _logger.LogWarning("Unable to parse driver version from: {VersionString}", versionString);
                    }
                }

                _logger.LogTrace("Driver not installed or version not available");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting driver version");
                return null;
            }
        }

        public Task<bool> CreateRestorePointAsync(string description, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Creating restore point: {Description}", description);

            // Restore point creation not available
            return Task.FromResult(false);
        }

        /// <summary>
        /// Answers from the last applied status only; no lookup is made.
        /// </summary>
        public bool IsDriverLoaded()
        {
            return _status == DriverStatus.InstalledAndActive;
        }

        /// <summary>
        /// Status is assigned before the event is raised, so handlers reading Status see the new
        /// value. A repeated status with a different errorMessage raises nothing, and that message
        /// is dropped.
        /// </summary>
        private void UpdateStatus(DriverStatus newStatus, string? errorMessage = null)
        {
            var oldStatus = _status;
            _status = newStatus;

            if (oldStatus != newStatus)
            {
                _logger.LogInformation("UpdateStatus: oldStatus={OldStatus} -> newStatus={NewStatus}, errorMessage={ErrorMessage}",
                    oldStatus, newStatus, errorMessage);
                StatusChanged?.Invoke(this, new DriverStatusChangedEventArgs(oldStatus, newStatus, errorMessage));
            }
        }

        /// <summary>
        /// Checks the Resources subfolder first. The root path is returned without a check, so
        /// callers test File.Exists themselves.
        /// </summary>
        private string GetDriverInstallerPath()
        {
            // JaldarenDriver.exe is located in the Resources subfolder of the app directory
            var resourcesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            var driverExePath = Path.Combine(resourcesDir, "JaldarenDriver.exe");

            if (File.Exists(driverExePath))
            {
                return driverExePath;
            }

            // Fallback: check app root directory
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JaldarenDriver.exe");
        }

        /// <summary>
        /// Reads through the cache without touching Status. A failed, throttled or throwing read
        /// reports false, the same as "no legacy driver".
        /// </summary>
        public async Task<bool> HasLegacyDriverAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogTrace("Checking for legacy driver");

            try
            {
                // Get cached driver status which includes legacy driver check
                var statusData = await GetCachedStatusAsync(cancellationToken);
                if (statusData != null)
                {
                    var hasLegacy = statusData.LegacyDriverPresent;
                    _logger.LogTrace("Legacy driver present: {HasLegacy}", hasLegacy);
                    return hasLegacy;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking for legacy driver");
            }

            return false;
        }

        /// <summary>
        /// Same wrapper as InstallAsync: telemetry for every returned result, none for a rethrown
        /// cancellation.
        /// </summary>
        public async Task<DriverInstallResult> UpdateFromLegacyAsync(CancellationToken cancellationToken = default)
        {
            var result = await UpdateFromLegacyCoreAsync(cancellationToken);
            TrackDriverInstallResult(result);
            return result;
        }

        /// <summary>
        /// Runs removal, then installation, as two separate elevated launches, and installation
        /// starts only after removal exits with 0 or 2. Failures in this path set Error, whereas
        /// InstallCoreAsync sets NotInstalled.
        /// </summary>
        private async Task<DriverInstallResult> UpdateFromLegacyCoreAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Updating from legacy driver to new driver");

            try
            {
                // Get path to JaldarenDriver.exe (same executable for install/remove operations)
                var driverExePath = GetDriverInstallerPath();

                if (!File.Exists(driverExePath))
                {
                    _logger.LogError("JaldarenDriver.exe not found at: {Path}", driverExePath);
                    return new DriverInstallResult
                    {
                        Success = false,
                        ErrorMessage = "Driver installer not found. Please reinstall the application."
                    };
                }

                // STEP 1: Remove legacy driver
                _logger.LogInformation("Removing legacy driver");
                var removeStartInfo = new ProcessStartInfo
                {
                    FileName = driverExePath,
                    Arguments = "remove",
                    UseShellExecute = true,
                    Verb = OperatingSystem.IsWindows() ? "runas" : "",  // Run as administrator (Unix takes no verb but "open")
                    CreateNoWindow = true
                };

                // Set before the removal launch; it becomes Installing only if removal succeeds.
                UpdateStatus(DriverStatus.Uninstalling);

                using (var removeProcess = Process.Start(removeStartInfo))
                {
                    if (removeProcess == null)
                    {
                        _logger.LogError("Failed to start driver removal process");
                        UpdateStatus(DriverStatus.Error, "Failed to start driver removal");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorMessage = "Failed to start driver removal process"
                        };
                    }

                    await removeProcess.WaitForExitAsync(cancellationToken);

                    var removeExitCode = removeProcess.ExitCode;
                    _logger.LogInformation("Driver removal exited with code: {ExitCode}", removeExitCode);

                    // Example: a removal exit of 0 or 2 continues. A 1223 from a declined prompt
                    // inside the installer, or any other code, stops here with that code in
                    // ErrorCode, and install never runs.
                    if (removeExitCode != 0 && removeExitCode != 2) // 2 = file not found (already removed)
                    {
                        _logger.LogError("Failed to remove legacy driver with code: {ExitCode}", removeExitCode);
                        UpdateStatus(DriverStatus.Error, "Failed to remove legacy driver");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorCode = removeExitCode,
                            ErrorMessage = $"Failed to remove legacy driver (error code {removeExitCode})"
                        };
                    }
                }

                // STEP 2: Install new driver
                _logger.LogInformation("Installing new driver");
                var installStartInfo = new ProcessStartInfo
                {
                    FileName = driverExePath,
                    Arguments = "install --no-telemetry", // attributed to the app via the IPC map
                    UseShellExecute = true,
                    Verb = OperatingSystem.IsWindows() ? "runas" : "",  // Run as administrator (Unix takes no verb but "open")
                    CreateNoWindow = true
                };

                UpdateStatus(DriverStatus.Installing);

                using (var installProcess = Process.Start(installStartInfo))
                {
                    if (installProcess == null)
                    {
                        _logger.LogError("Failed to start driver installation process");
                        UpdateStatus(DriverStatus.Error, "Failed to start driver installation");
                        return new DriverInstallResult
                        {
                            Success = false,
                            ErrorMessage = "Failed to start driver installation process"
                        };
                    }

                    await installProcess.WaitForExitAsync(cancellationToken);

                    var installExitCode = installProcess.ExitCode;
                    _logger.LogInformation("Driver installation exited with code: {ExitCode}", installExitCode);

                    // Invalidate cache to force re-check of driver status
                    InvalidateCache();

                    // Only the install step's exit invalidates the cache; the removal step leaves
                    // it as it was.
                    switch (installExitCode)
                    {
                        case 0:
                            UpdateStatus(DriverStatus.InstalledAndActive);
                            return new DriverInstallResult { Success = true, RebootRequired = false };

                        case 3010: // ERROR_SUCCESS_REBOOT_REQUIRED
                            // Don't immediately set RebootRequired
                            // Let verification determine the actual status
                            var updateVerifyStatus = await GetCachedStatusAsync(cancellationToken);
                            // Same verification as in install: the invalidated cache forces a
                            // fresh probe, and driver plus device present gives
                            // InstalledAndActive.
                            if (updateVerifyStatus?.DriverPresent == true && updateVerifyStatus.DevicePresent)
                            {
                                // Driver actually worked without reboot
                                UpdateStatus(DriverStatus.InstalledAndActive);
                            }
                            else
                            {
                                // Driver still needs reboot
                                UpdateStatus(DriverStatus.RestartRequired, "Driver updated. A system restart is required to finish setup.");
                            }
                            return new DriverInstallResult
                            {
                                Success = true,
                                RebootRequired = true,
                                ErrorCode = installExitCode,
                                ErrorMessage = "Driver updated successfully. A system restart is required."
                            };

                        // Every other install code, including 1223, sets Error.
                        default:
                            UpdateStatus(DriverStatus.Error, $"Installation failed with code {installExitCode}");
                            return new DriverInstallResult
                            {
                                Success = false,
                                ErrorCode = installExitCode,
                                ErrorMessage = $"Driver installation failed with error code {installExitCode}"
                            };
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Driver update cancelled");
                // A cancelled wait during either step lands here and sets Error, whichever step
                // was running.
                UpdateStatus(DriverStatus.Error, "Update cancelled");
                throw;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // UAC prompt cancelled - Process.Start/elevated launch throws Win32Exception(1223)
                _logger.LogInformation("Driver update cancelled at the UAC prompt");
                // Refreshes Status from a read. The cache is invalidated only after the install
                // step, so a decline at the removal prompt may be answered from cached data.
                await IsInstalledAsync(cancellationToken);
                return new DriverInstallResult
                {
                    Success = false,
                    ErrorCode = 1223,
                    ErrorMessage = "Update cancelled by user"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during driver update");
                UpdateStatus(DriverStatus.Error, ex.Message);
                return new DriverInstallResult
                {
                    Success = false,
                    ErrorMessage = "Update error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Emits the driver-status telemetry event. Called from the central
        /// initialization path (<see cref="InitializeAsync"/>). Best effort:
        /// telemetry must never fail or block driver management.
        /// </summary>
        private void TrackDriverStatus(DriverStatusCache? statusData)
        {
            // Wrapped so that a telemetry failure is only logged at debug level and never reaches
            // InitializeAsync.
            try
            {
                string driverStatus;
                // Order matters: the legacy check comes before driver presence, so a snapshot with
                // both flags set reports "legacy".
                if (statusData == null)
                {
                    driverStatus = "unknown";
                }
                else if (statusData.LegacyDriverPresent)
                {
                    driverStatus = "legacy";
                }
                else if (statusData.DriverPresent)
                {
                    driverStatus = statusData.DevicePresent
                        ? "installed_active"
                        : "installed_no_device";
                }
                else
                {
                    driverStatus = "not_installed";
                }

                var properties = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["driver_status"] = driverStatus,
                };

                // Encode the detection failure the driver's own telemetry would
                // have carried - a driver-status IPC query that timed out or
                // otherwise did not produce a fresh status.
                if (statusData != null && !statusData.DriverPresent)
                {
                    // Examples: a legacy-only snapshot with DriverPresent false reports "legacy"
                    // plus "not_present". A null read reports "unknown" with "lookup_failed". A
                    // present driver, with or without its device, adds no error code.
                    properties["driver_error_code"] = "not_present";
                }
                else if (statusData == null)
                {
                    properties["driver_error_code"] = "lookup_failed";
                }

                _telemetry.TrackEvent("WINDOWS_DRIVER_STATUS_REPORTED", properties);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to emit driver-status telemetry");
            }
        }

        /// <summary>
        /// Emits the driver-install-result telemetry event for the completed
        /// install/update outcome. Best effort: telemetry must never fail or
        /// block driver management.
        /// </summary>
        private void TrackDriverInstallResult(DriverInstallResult result)
        {
            try
            {
                var properties = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["result"] = result.Success ? "success" : "failed",
                    ["reboot_required"] = result.RebootRequired ? "true" : "false",
                };
                // Successful results carry no error_code even when ErrorCode is set, as with 3010.
                // Failures whose ErrorCode is 0, such as a missing installer or a failed launch,
                // also omit it.
                if (!result.Success && result.ErrorCode != 0)
                {
                    // Invariant culture keeps the number free of locale-specific formatting.
                    properties["error_code"] = result.ErrorCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                _telemetry.TrackEvent("WINDOWS_DRIVER_INSTALL_RESULT", properties);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to emit driver-install-result telemetry");
            }
        }
    }
}
