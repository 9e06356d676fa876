/*
 * Runs the update service against a local HTTP server that serves a signed manifest and an
 * installer, and checks both the published policy level and the install refusals. The constructor
 * points configuration at that server's manifest URL and public key, and reports the running
 * version as 2.0. Recorder takes the place of the process launcher and the error log, so tests can
 * count launches and inspect logged errors.
 */
using System.Diagnostics;
using Jaldaren.Core;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.UpdateServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldaren.Tests.Updates;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Each test gets its own server and recorder, because xUnit creates a new class instance for
    /// every test.
    /// </summary>
    private readonly UpdateServerStandIn _server = new();
    private readonly Recorder _recorder = new();
    private readonly ServiceProvider _provider;

    public UpdateServiceTests()
    {
        // The public key comes from the same server object that signs the manifests, so manifests
        // it publishes verify unless they are tampered with.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Updates:ManifestUrl"] = _server.ManifestUrl,
            ["Updates:ManifestPublicKey"] = _server.PublicKeyBase64,
            ["Updates:InstallerPublisher"] = "Jaldaren",
        }).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        services.AddJaldarenCore();
        // The running version, and seams for the launch and the error log.
        services.AddSingleton(new UpdateConfiguration(configuration) { CurrentVersion = new Version(2, 0) });
        services.AddSingleton<IProcessLauncher>(_recorder).AddSingleton<ILoggingService>(_recorder);
        _provider = services.BuildServiceProvider();
    }

    private IUpdateService Updates => _provider.GetRequiredService<IUpdateService>();
    private IUpdatePolicyState Policy => _provider.GetRequiredService<IUpdatePolicyState>();

    [Fact]
    public async Task Check_FindsNewerVersion_AndPublishesPolicyLevel()
    {
        var changes = new List<UpdatePolicyLevel>();
        Policy.Changed += s => changes.Add(s.Level);

        // The minimum supported version 2.0.1 is above the running 2.0, so the first check must
        // report UpdateRequired.
        _server.Publish("2.1.0", minimumSupportedVersion: "2.0.1");
        var update = await Updates.CheckForUpdatesAsync();
        Assert.Equal(new Version(2, 1, 0), update?.Version);
        Assert.Equal(UpdatePolicyLevel.UpdateRequired, Policy.Current.Level);
        Assert.Same(update, Policy.Current.Update);

        // The second positional argument is the minimum supported version; at 1.0 it no longer
        // forces the update, so only the critical flag raises the level.
        _server.Publish("2.1.0", "1.0", isCritical: true);
        await Updates.CheckForUpdatesAsync();
        Assert.Equal(UpdatePolicyLevel.CriticalUpdate, Policy.Current.Level);

        _server.Publish("2.1.0", "1.0");
        await Updates.CheckForUpdatesAsync();
        Assert.Equal(UpdatePolicyLevel.UpdateAvailable, Policy.Current.Level);

        // "2.0.0" is the running 2.0: up to date.
        _server.Publish("2.0.0", "1.0");
        Assert.Null(await Updates.CheckForUpdatesAsync());
        Assert.Equal(new UpdatePolicySnapshot(UpdatePolicyLevel.None, null), Policy.Current);

        // Changed fires once per check that moves the level, so the four checks above give exactly
        // these four entries, in order.
        Assert.Equal([UpdatePolicyLevel.UpdateRequired, UpdatePolicyLevel.CriticalUpdate,
            UpdatePolicyLevel.UpdateAvailable, UpdatePolicyLevel.None], changes);
    }

    [Fact]
    public async Task Check_ThrowsOnUnverifiedManifest_AndOnUnreachableServer()
    {
        _server.Publish("2.1.0", "1.0");
        await Updates.CheckForUpdatesAsync();

        // The tampered manifest would raise the level to CriticalUpdate if it were accepted; the
        // assertions below show it is rejected before the policy changes.
        _server.Publish("2.1.0", "1.0", isCritical: true, tamper: true);
        await Assert.ThrowsAsync<InvalidDataException>(() => Updates.CheckForUpdatesAsync());
        // The last verified policy stays.
        Assert.Equal(UpdatePolicyLevel.UpdateAvailable, Policy.Current.Level);

        // Disposing the server makes the next request fail at the HTTP layer rather than at
        // verification.
        _server.Dispose();
        await Assert.ThrowsAsync<HttpRequestException>(() => Updates.CheckForUpdatesAsync());
        Assert.Equal(UpdatePolicyLevel.UpdateAvailable, Policy.Current.Level);
    }

    [Fact]
    public async Task Install_DownloadsAndVerifies_ThenRefusesWithoutAuthenticode()
    {
        _server.Publish("2.1.0", "1.0");
        var update = (await Updates.CheckForUpdatesAsync())!;

        Assert.False(await Updates.InstallUpdateAsync(update, _recorder));

        Assert.Equal(100.0, _recorder.Progress.Last());
        // Size and hash passed; WinVerifyTrust (wintrust.dll) is Windows only, so the signature check refuses.
        Assert.IsType<DllNotFoundException>(_recorder.Errors.Single().Exception);
        Assert.Equal(0, _recorder.Launches);
        // The downloaded installer must not be left in the temp folder after the refusal.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "Jaldaren", "JaldarenSetup-2.1.0.exe")));
    }

    [Fact]
    public async Task Install_RefusesSizeOrHashMismatch()
    {
        // One byte more than the real installer is enough to fail the size check.
        _server.Publish("2.1.0", "1.0", size: _server.InstallerSize + 1);
        // Null progress must be accepted, since the method is called here without a reporter.
        Assert.False(await Updates.InstallUpdateAsync((await Updates.CheckForUpdatesAsync())!, null));

        _server.Publish("2.1.0", "1.0", hash: new string('0', 64));
        Assert.False(await Updates.InstallUpdateAsync((await Updates.CheckForUpdatesAsync())!, null));

        // Both refusals are logged as data errors, one for each install attempt, and neither
        // reaches a launch.
        Assert.All(_recorder.Errors, e => Assert.IsType<InvalidDataException>(e.Exception));
        Assert.Equal(2, _recorder.Errors.Count);
        Assert.Equal(0, _recorder.Launches);
    }

    public void Dispose()
    {
        // The provider is disposed before the server it was configured to call.
        _provider.Dispose();
        _server.Dispose();
    }

    private sealed class Recorder : IProcessLauncher, ILoggingService, IProgress<double>
    {
        public List<double> Progress { get; } = [];
        public List<JaldarenError> Errors { get; } = [];
        public int Launches;

        /// <summary>
        /// The pre-increment counts the call and then reports success, so a launch never looks like
        /// a failure.
        /// </summary>
        public bool Launch(ProcessStartInfo startInfo) => ++Launches > 0;
        /// <summary>
        /// Throwing here makes any attempt to exit the test process fail the test instead of ending
        /// it.
        /// </summary>
        public void Exit(int exitCode) => throw new InvalidOperationException("exit");
        public void LogError(JaldarenError error) => Errors.Add(error);
        public void Report(double value) => Progress.Add(value);
    }
}
