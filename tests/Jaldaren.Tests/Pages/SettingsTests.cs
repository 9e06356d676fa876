/*
 * Tests the DeepFilterNet settings service over a folder of its own per test. A change is clamped
 * to 25 dB, saved, reloaded by a second instance and reaches the processor through
 * DeepFilterNetBlock on the next frame. A patch that changes nothing raises no event and writes no
 * file. Also checks the settings view model's slider clamping and preset matching, and the about
 * page's values.
 */
using System.Net;
using System.Threading.Channels;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Network.Pipeline;
using Jaldaren.Client.Services;
using Jaldaren.Client.ViewModels;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Preset = Jaldaren.Client.ViewModels.SettingsViewModel.NoiseReductionPreset;

namespace Jaldaren.Tests.Pages;

/// <summary>Records the attenuation limits the DeepFilterNet block sets.</summary>
internal sealed class RecordingProcessor : IDeepFilterNetProcessor
{
    /// <summary>
    /// Every attenuation limit set, in call order; audio is copied through unchanged.
    /// </summary>
    public List<float> Limits { get; } = [];
    public bool Initialize() => true;
    public bool Initialize(DeepFilterNetModelType modelType) => true;
    public void ProcessAudio(Span<float> input, Span<float> output) => input.CopyTo(output);
    public void SetAttenuationLimit(float limitDb) => Limits.Add(limitDb);
    public void SetPostFilterBeta(float beta) { }
    public void Reset() { }
    public void SetModelType(DeepFilterNetModelType modelType) { }
    public void Dispose() { }
}

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("jaldaren-settings-").FullName;
    private string SettingsFile => Path.Combine(_dir, "deepfilter_settings.json");

    /// <summary>
    /// Each call builds a new service over the same folder, so a later call sees what an earlier
    /// one saved.
    /// </summary>
    private async Task<DeepFilterNetSettingsService> StartSettings()
    {
        var service = new DeepFilterNetSettingsService(new OptionsMonitor(), NullLogger<DeepFilterNetSettingsService>.Instance,
            new Core.TelemetryLog(), _dir);
        await service.StartAsync(default);
        return service;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Serves default settings and never signals a change.
    /// </summary>
    private sealed class OptionsMonitor : IOptionsMonitor<DeepFilterNetSettings>
    {
        public DeepFilterNetSettings CurrentValue { get; } = new();
        public DeepFilterNetSettings Get(string? name) => CurrentValue;
        public IDisposable? OnChange(Action<DeepFilterNetSettings, string?> listener) => null;
    }

    /// <summary>
    /// Only the startup service and status aggregator are built; the other dependencies are null!,
    /// and settings is null! too when null is passed.
    /// </summary>
    private static SettingsViewModel ViewModel(DeepFilterNetSettingsService? settings) => new(null!,
        new StartupService(NullLogger<StartupService>.Instance), new StatusAggregator(null!, NullLogger<StatusAggregator>.Instance),
        null!, NullLogger<SettingsViewModel>.Instance, settings!);

    [Fact]
    public async Task ChangeIsClampedSavedReloadedAndAppliedToTheNextFrames()
    {
        // 40 dB is saved as 25, the value the second instance reads back.
        Assert.True(await (await StartSettings()).ApplyPatchAsync(attenuationLimit: 40f));
        var settings = await StartSettings();
        Assert.Equal(25f, settings.CurrentSettings.AttenuationLimit);

        var input = Channel.CreateUnbounded<AudioFrame>();
        var output = Channel.CreateUnbounded<AudioFrame>();
        var processor = new RecordingProcessor();
        var block = new DeepFilterNetBlock(input.Reader, output, processor, settings, NullLogger<DeepFilterNetBlock>.Instance);
        var run = Task.Run(() => block.Run(default));
        async Task Frame()
        {
            // 3840 bytes is 480 stereo float frames.
            input.Writer.TryWrite(new AudioFrame(new byte[3840], 480, 0, false, new IPEndPoint(IPAddress.Loopback, 1), 0, Environment.TickCount64));
            // Waiting for the frame to come out puts the limit check after its processing, with 5
            // s at most.
            await output.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        }

        await Frame();
        Assert.Equal([25f], processor.Limits);
        await settings.SetAttenuationLimitAsync(12f);
        await Frame();
        // The new limit is applied once, on the frame after the change.
        Assert.Equal([25f, 12f], processor.Limits);
        input.Writer.Complete();
        // Completing the input ends Run.
        await run;
    }

    [Fact]
    public async Task PatchThatChangesNothingWritesNothing()
    {
        var settings = await StartSettings();
        await settings.ApplyPatchAsync(attenuationLimit: 25f);
        // With the file deleted, any write from the next patch would show up as a new file.
        File.Delete(SettingsFile);
        var raised = false;
        settings.SettingsChanged += (_, _) => raised = true;
        // 40 dB clamps back to the 25 dB already set.
        Assert.True(await settings.ApplyPatchAsync(enabled: true, attenuationLimit: 40f));
        Assert.False(raised || File.Exists(SettingsFile));
    }

    [Fact]
    public void SliderValuesAreClampedToTheirRanges()
    {
        using var viewModel = ViewModel(null);
        viewModel.AttenuationLimit = 30f;
        viewModel.PostFilterBeta = -1f;
        // 30 clamps to 25 dB and −1 clamps to 0.
        Assert.Equal((25f, 0f, "25 dB"), (viewModel.AttenuationLimit, viewModel.PostFilterBeta, viewModel.AttenuationLimitText));
    }

    [Fact]
    public async Task LoadedValuesShowTheirPresetOrCustomWhenNoneMatches()
    {
        var settings = await StartSettings();
        await settings.ApplyPatchAsync(attenuationLimit: 12f);
        // 12 dB matches no preset.
        using (var custom = ViewModel(settings))
            Assert.Equal(Preset.Custom, custom.CurrentPreset);

        await settings.ApplyPatchAsync(attenuationLimit: 20f, postFilterBeta: 0.03f);
        using var matching = ViewModel(settings);
        // 20 dB with beta 0.03 is the Aggressive preset's pair.
        Assert.Equal(Preset.Aggressive, matching.CurrentPreset);
    }

    [Fact]
    public void AboutShowsTheAssemblysVersionAndCopyright()
    {
        var about = new AboutViewModel(NullLogger<AboutViewModel>.Instance);
        Assert.Equal(("1.0.0.0", "Copyright © Jaldaren"), (about.AppVersion, about.Copyright));
    }
}
