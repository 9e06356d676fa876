/*
 * Drives DriverManager against an installer script and a file-based machine state. The constructor
 * copies stubs/JaldarenDriver.sh to Resources/JaldarenDriver.exe beside the test assembly and
 * points JALDAREN_DRIVER_STATE at a fresh temporary folder. In that folder the files "installed",
 * "device", "legacy" and "denied" make up the machine state. StateProbe reads those files back as
 * snapshots, and TelemetryLog records every event the manager tracks. Tests create or delete the
 * files with Touch, then check Status, installer results and telemetry.
 */
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Core;

/// <summary>
/// Keeps every tracked event with its properties, in call order. The driver version and occurredAt
/// are ignored.
/// </summary>
internal sealed class TelemetryLog : ITelemetryService
{
    public List<(string Name, Dictionary<string, string>? Props)> Events { get; } = [];
    public void SetDriverVersion(string version) { }
    public void TrackEvent(string eventName, Dictionary<string, string>? props = null, long? occurredAt = null) =>
        Events.Add((eventName, props));
}

/// <summary>Reads the machine state the installer stand-in (stubs/JaldarenDriver.sh) keeps.</summary>
internal sealed class StateProbe(string dir) : IDriverStatusProbe
{
    public bool Fails { get; set; }

    /// <summary>
    /// Returns null while Fails is set, which the manager reports as a failed lookup. Otherwise the
    /// "installed" file gives the installed flag and its trimmed text gives the version, and
    /// "device" and "legacy" give the other two flags.
    /// </summary>
    public DriverStatusSnapshot? Read()
    {
        if (Fails) return null;
        var marker = Path.Combine(dir, "installed");
        return new(File.Exists(marker), File.Exists(marker) ? File.ReadAllText(marker).Trim() : null,
            File.Exists(Path.Combine(dir, "device")), File.Exists(Path.Combine(dir, "legacy")));
    }
}

[Collection("DriverDevice")]
public sealed class DriverManagerTests : IAsyncLifetime
{
    private readonly string _state = Directory.CreateTempSubdirectory("jaldaren-driver-").FullName;
    private readonly StateProbe _probe;
    private readonly TelemetryLog _telemetry = new();
    private readonly DriverService _driver = new(NullLogger<DriverService>.Instance, new ErrorLog());
    private readonly DriverManager _manager;

    public DriverManagerTests()
    {
        // DriverManager runs Resources/JaldarenDriver.exe beside the test assembly.
        var stubs = AppContext.BaseDirectory;
        // Walks up from the output folder until it finds stubs/JaldarenDriver.sh. TrimEnd is
        // needed because BaseDirectory ends with a separator, and GetDirectoryName of such a path
        // returns the same folder rather than its parent.
        while (!File.Exists(Path.Combine(stubs, "stubs", "JaldarenDriver.sh")))
            stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        var installer = Path.Combine(AppContext.BaseDirectory, "Resources", "JaldarenDriver.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(installer)!);
        // Overwrites any copy left by an earlier run, so the manager launches the current script.
        File.Copy(Path.Combine(stubs, "stubs", "JaldarenDriver.sh"), installer, true);
        // Set before the manager is created. The script and the probe both work in this folder,
        // which DisposeAsync deletes.
        Environment.SetEnvironmentVariable("JALDAREN_DRIVER_STATE", _state);
        _probe = new StateProbe(_state);
        _manager = new DriverManager(NullLogger<DriverManager>.Instance, _driver, _telemetry, _probe, TimeSpan.Zero);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _driver.DisposeAsync();
        Directory.Delete(_state, true);
    }

    private void Touch(string name) => File.WriteAllText(Path.Combine(_state, name), "");
    private bool Has(string name) => File.Exists(Path.Combine(_state, name));

    [Fact]
    public async Task StatusFollowsTheProbeAndARecoveredLookupReconnects()
    {
        // A failing probe at start-up puts the manager in Error and sends exactly one event, with
        // driver_error_code lookup_failed. The next successful probe, through IsInstalledAsync,
        // recovers the status to NotInstalled.
        _probe.Fails = true;
        await _manager.InitializeAsync();
        Assert.Equal(DriverStatus.Error, _manager.Status);
        Assert.Equal("lookup_failed", Assert.Single(_telemetry.Events).Props!["driver_error_code"]);

        _probe.Fails = false;
        Assert.False(await _manager.IsInstalledAsync());
        Assert.Equal(DriverStatus.NotInstalled, _manager.Status);

        // The driver without its audio device is not usable.
        Touch("installed");
        Assert.False(await _manager.IsRunningAsync());
        Assert.Equal(DriverStatus.NotInstalled, _manager.Status);
        Assert.False(_manager.IsDriverLoaded());

        // A legacy driver makes IsInstalledAsync false and Status Error, even though the installed
        // marker is present.
        Touch("legacy");
        Assert.True(await _manager.HasLegacyDriverAsync());
        Assert.False(await _manager.IsInstalledAsync());
        Assert.Equal(DriverStatus.Error, _manager.Status);

        File.Delete(Path.Combine(_state, "legacy"));
        Touch("device");
        // With the marker and device present and no legacy driver, IsRunningAsync reports
        // InstalledAndActive. It also connects the DriverService that was passed to the manager.
        Assert.True(await _manager.IsRunningAsync());
        Assert.Equal(DriverStatus.InstalledAndActive, _manager.Status);
        Assert.True(_driver.IsConnected);
    }

    [Fact]
    public async Task InstallAndUninstallRunTheInstaller()
    {
        var result = await _manager.InstallAsync("");
        Assert.Equal((true, false), (result.Success, result.RebootRequired));
        Assert.Equal(DriverStatus.InstalledAndActive, _manager.Status);
        Assert.True(await _manager.IsRunningAsync());
        Assert.Equal(new Version(2, 0, 0, 1), await _manager.GetVersionAsync());
        File.WriteAllText(Path.Combine(_state, "installed"), "JaldarenDriver v1.0.0.44, Audio device: JaldarenDriver (Active)");
        Assert.Equal(new Version(1, 0, 0, 44), await _manager.GetVersionAsync());

        Assert.True(await _manager.UninstallAsync());
        Assert.Equal(DriverStatus.NotInstalled, _manager.Status);
        Assert.False(Has("installed") || Has("device"));
        Assert.True(await _manager.UninstallAsync()); // exit 2: nothing left to remove
        // Single also proves that neither uninstall call added another
        // WINDOWS_DRIVER_INSTALL_RESULT event.
        Assert.Equal("success", _telemetry.Events.Single(e => e.Name == "WINDOWS_DRIVER_INSTALL_RESULT").Props!["result"]);
    }

    [Fact]
    public async Task UpdateFromLegacyRemovesTheLegacyDriverAndInstalls()
    {
        Touch("legacy");
        var update = await _manager.UpdateFromLegacyAsync();
        Assert.Equal((true, false), (update.Success, update.RebootRequired));
        Assert.Equal(DriverStatus.InstalledAndActive, _manager.Status);
        Assert.True(Has("installed") && Has("device") && !Has("legacy"));
        Assert.False(await _manager.HasLegacyDriverAsync());
    }

    [Fact]
    public async Task AnInstallerWithoutAdministratorRightsChangesNothing()
    {
        // The "denied" file makes the script fail with error code 5 without changing any state
        // file.
        Touch("denied");
        var install = await _manager.InstallAsync("");
        Assert.Equal((false, 5), (install.Success, install.ErrorCode));
        Assert.Equal(DriverStatus.NotInstalled, _manager.Status);

        Touch("legacy");
        var update = await _manager.UpdateFromLegacyAsync();
        Assert.Equal((false, 5), (update.Success, update.ErrorCode));
        // With the legacy file present, the failed update leaves Status at Error. Uninstall also
        // reports failure, and the legacy driver stays while nothing gets installed.
        Assert.Equal(DriverStatus.Error, _manager.Status);
        Assert.False(await _manager.UninstallAsync());
        Assert.True(Has("legacy") && !Has("installed"));
        // The failed update's event carries error_code "5", the code the installer returned.
        Assert.Equal("5", _telemetry.Events.Last(e => e.Name == "WINDOWS_DRIVER_INSTALL_RESULT").Props!["error_code"]);
    }
}
