/*
 * Runs the program's own host end to end. A simulated phone streams over loopback, the audio
 * travels the pipeline to the driver device, and its captured bytes are read back through the
 * JaldarenStub exports, while a loopback HTTP listener collects telemetry and PCM taps write each
 * stage to a temporary folder. The first test plays a 440 Hz tone with noise reduction on, then
 * 1000 Hz with it off. It checks the tones arrive in order, the last tap matches the capture,
 * feedback carries the pairing token and telemetry records the stream. The second test checks that
 * a noise-reduction stage that throws is still torn down, so listening can start again.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Jaldaren.Client;
using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Network;
using Jaldaren.Client.Network.Pipeline;
using Jaldaren.Client.Services;
using Jaldaren.Core.Services;
using Jaldaren.Phone;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Jaldaren.Tests.Pipeline;

[Collection("FixedPorts")]
public sealed class PhoneToDriverTests
{
    // The capture side of the driver device stand-in (stubs/native/kernel32.c).
    [DllImport("kernel32.dll")] private static extern void JaldarenStub_SetCapture(int run);
    [DllImport("kernel32.dll")] private static extern unsafe ulong JaldarenStub_Captured(byte* dst, ulong max);
    [DllImport("kernel32.dll")] private static extern void JaldarenStub_ResetCaptured();

    private static unsafe byte[] Captured()
    {
        // The first call, with no buffer, gives the byte count; the second copies that many bytes.
        var bytes = new byte[JaldarenStub_Captured(null, 0)];
        fixed (byte* p = bytes) JaldarenStub_Captured(p, (ulong)bytes.Length);
        return bytes;
    }

    /// <summary>The registry reports the driver installed with its device started.</summary>
    private sealed class InstalledDriver : IDriverStatusProbe
    {
        public DriverStatusSnapshot? Read() => new(true, "2.0.0", true, false);
    }

    /// <summary>The telemetry endpoint on loopback: keeps every posted event.</summary>
    private sealed class TelemetryReceiver : IDisposable
    {
        private readonly HttpListener _listener = new();
        public ConcurrentBag<JsonElement> Events { get; } = [];

        public TelemetryReceiver(string url)
        {
            _listener.Prefixes.Add(url);
            _listener.Start();
            // Each request body is parsed as one JSON event and kept; the response is closed with
            // no body.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    Events.Add(await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.InputStream));
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Cast to nullable so that no match gives null, not a default JsonElement.
        /// </summary>
        public JsonElement? Find(string name, string token) => Events.Cast<JsonElement?>().FirstOrDefault(e =>
            e!.Value.GetProperty("eventName").GetString() == name
            && e.Value.GetProperty("props").TryGetProperty("pairing_token", out var t) && t.GetString() == token);

        public void Dispose() => _listener.Close();
    }

    /// <summary>Noise reduction that fails outright, so the DeepFilter stage faults on the first frame.</summary>
    private sealed class FailingNoiseReduction : IDeepFilterNetProcessor
    {
        /// <summary>
        /// Completed on the first Initialize call, which lets the test wait until the stage has
        /// tried and failed.
        /// </summary>
        public TaskCompletionSource Asked { get; } = new();
        public bool Initialize()
        {
            Asked.TrySetResult();
            throw new InvalidOperationException("no model");
        }
        public bool Initialize(DeepFilterNetModelType modelType) => Initialize();
        public void ProcessAudio(Span<float> inputSamples, Span<float> outputSamples) { }
        public void SetAttenuationLimit(float limitDb) { }
        public void SetPostFilterBeta(float beta) { }
        public void Reset() { }
        public void SetModelType(DeepFilterNetModelType modelType) { }
        public void Dispose() { }
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(20))
            Assert.True(clock.ElapsedMilliseconds < 10000, "timed out");
    }

    /// <summary>Indices of the 50 ms blocks whose left channel holds over 80% of its energy at the frequency.</summary>
    private static List<int> ToneBlocks(ReadOnlySpan<byte> pcm, double hz)
    {
        // The bytes are read as interleaved stereo floats: a block is 4800 floats, 2400 frames, 50
        // ms at 48 kHz, and only the left (even) samples are summed.
        var samples = MemoryMarshal.Cast<byte, float>(pcm);
        var blocks = new List<int>();
        for (int block = 0; (block + 1) * 4800 <= samples.Length; block++)
        {
            // Energy starts above zero so a silent block gives a ratio of 0 instead of dividing by
            // zero.
            double re = 0, im = 0, energy = 1e-12;
            for (int i = 0; i < 2400; i++)
            {
                double x = samples[block * 4800 + 2 * i], phase = 2 * Math.PI * hz * i / 48000;
                re += x * Math.Cos(phase);
                im += x * Math.Sin(phase);
                energy += x * x;
            }
            // This is a one-bin DFT: a pure sine of amplitude A gives |X| ≈ A·2400/2, so
            // 2|X|²/2400 equals its energy and the ratio is near 1. 440 Hz fits 22 whole cycles in
            // 50 ms and 1000 Hz fits 50.
            if (2 * (re * re + im * im) / 2400 / energy > 0.8)
                blocks.Add(block);
        }
        return blocks;
    }

    [Fact]
    public async Task PhoneAudioReachesTheDriverDeviceWithNoiseReductionOnAndOff()
    {
        // Placeholder archives go where the processor looks for its models.
        var models = Path.Combine(AppContext.BaseDirectory, "DeepFilterNet", "Native");
        var taps = Directory.CreateTempSubdirectory("jaldaren-tap-");
        DeepFilterNetProcessorTests.WriteArchive(models, DeepFilterNetProcessorTests.Standard);
        DeepFilterNetProcessorTests.WriteArchive(models, DeepFilterNetProcessorTests.LowLatency);
        // PcmTap writes its stage files into this folder while the variable is set.
        Environment.SetEnvironmentVariable(PcmTap.EnvVar, taps.FullName);
        JaldarenStub_SetCapture(1);
        // Capture is turned on and bytes from earlier runs are dropped.
        JaldarenStub_ResetCaptured();
        // The address comes from JALDAREN_TELEMETRY_URL, which the run must set.
        using var telemetry = new TelemetryReceiver(Environment.GetEnvironmentVariable("JALDAREN_TELEMETRY_URL")!);
        try
        {
            using var host = Program.CreateHostBuilder([])
                .ConfigureServices(services => services.AddSingleton<IDriverStatusProbe, InstalledDriver>())
                .Build();
            var services = host.Services;
            // Not awaited; the wait below covers the driver connecting.
            _ = services.GetRequiredService<IDriverManager>().InitializeAsync();
            var settings = services.GetRequiredService<DeepFilterNetSettingsService>();
            await settings.StartAsync(CancellationToken.None);
            await settings.ApplyPatchAsync(enabled: true);
            var pipeline = services.GetRequiredService<NetworkPipelineHostedService>();
            await pipeline.StartAsync(CancellationToken.None);
            // Listening and the device must both be up before the phone starts.
            await Until(() => pipeline.IsListening && services.GetRequiredService<IDriverService>().IsConnected);

            using var phone = new PhoneSimulator(IPAddress.Loopback);
            phone.Start();
            var noiseReduction = services.GetRequiredService<IDeepFilterNetProcessor>();
            // The model loads in the background; waiting here makes the 440 Hz tone go through
            // noise reduction.
            await Until(() => noiseReduction.Initialize(settings.CurrentSettings.ModelType));
            await phone.StreamAsync(PhoneSimulator.Tone(440, 2));
            // Noise reduction is turned off between the tones, so the 1000 Hz tone passes without
            // it.
            await settings.ApplyPatchAsync(enabled: false);
            await phone.StreamAsync(PhoneSimulator.Tone(1000, 1));

            // Frames that reach the sink too late are dropped (the first ones of a fresh process are
            // slowed by JIT), so only part of each tone need arrive, in order.
            await Until(() => ToneBlocks(Captured(), 1000).Count >= 5);
            // The phone's feedback packet must carry the pairing token of the pipeline's current
            // connection.
            var feedback = await phone.WaitForPacketAsync(p => p.IsConnected, TimeSpan.FromSeconds(2));
            var token = pipeline.CurrentConnection!.PairingToken!;
            Assert.Equal(token, feedback!.PairingToken);
            // Stopping ends the stream, and the summary checked below gives listener_stopped as
            // its reason.
            await pipeline.StopAsync(CancellationToken.None);

            var captured = Captured();
            var withNoiseReduction = ToneBlocks(captured, 440);
            Assert.True(withNoiseReduction.Count >= 5);
            // Every 440 Hz block comes before the first 1000 Hz block.
            Assert.True(withNoiseReduction.Max() < ToneBlocks(captured, 1000).Min());

            // Every stage was tapped; the last tap holds exactly what the driver consumed.
            var prering = File.ReadAllBytes(Assert.Single(Directory.GetFiles(taps.FullName, "tap_prering_*.f32")));
            // The capture is a prefix of the pre-ring tap.
            Assert.Equal(captured, prering[..captured.Length]);
            Assert.NotEmpty(Directory.GetFiles(taps.FullName, "tap_postdecode_*.f32"));
            Assert.NotEmpty(Directory.GetFiles(taps.FullName, "tap_postdf_*.f32"));

            await Until(() => telemetry.Find("WINDOWS_STREAM_SUMMARY", token) != null);
            Assert.NotNull(telemetry.Find("WINDOWS_STREAM_STARTED", token));
            var summary = telemetry.Find("WINDOWS_STREAM_SUMMARY", token)!.Value.GetProperty("props");
            Assert.Equal("listener_stopped", summary.GetProperty("ended_reason").GetString());
            // Counts arrive as strings in the event's props.
            Assert.True(int.Parse(summary.GetProperty("packets_received").GetString()!) >= 100);
        }
        finally
        {
            Environment.SetEnvironmentVariable(PcmTap.EnvVar, null);
            Directory.Delete(models, recursive: true);
            taps.Delete(recursive: true);
        }
    }

    [Fact]
    public async Task AFaultedStageIsStillTornDownSoListeningCanStartAgain()
    {
        var failing = new FailingNoiseReduction();
        // Runs with no driver; the failing processor is registered last, so it is the one
        // resolved.
        using var host = Program.CreateHostBuilder(["--no-driver"])
            .ConfigureServices(services => services.AddSingleton<IDeepFilterNetProcessor>(failing))
            .Build();
        var settings = host.Services.GetRequiredService<DeepFilterNetSettingsService>();
        await settings.StartAsync(CancellationToken.None);
        // Enabled so the DeepFilter stage runs and asks for a model.
        await settings.ApplyPatchAsync(enabled: true);
        var pipeline = host.Services.GetRequiredService<NetworkPipelineHostedService>();
        Assert.True(await pipeline.StartListeningAsync());

        using var phone = new PhoneSimulator(IPAddress.Loopback);
        await phone.StreamAsync(PhoneSimulator.Tone(440, 0.1));
        await failing.Asked.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await pipeline.StopListeningAsync();
        // Listening must start again once the stop has torn down the faulted stage.
        Assert.True(await pipeline.StartListeningAsync());
        await pipeline.StopListeningAsync();
    }
}
