using System.Diagnostics;
using System.IO.Compression;
using Jaldaren.Client.DeepFilterNet;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Pipeline;

public sealed class DeepFilterNetProcessorTests : IDisposable
{
    public const string Standard = "DeepFilterNet3_onnx.tar.gz";
    public const string LowLatency = "DeepFilterNet3_ll_onnx.tar.gz";

    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory("jaldaren-df-");

    public void Dispose() => _root.Delete(recursive: true);

    /// <summary>A placeholder model archive (a small gzip file), or a corrupt one.</summary>
    internal static void WriteArchive(string directory, string name, bool valid = true)
    {
        Directory.CreateDirectory(directory);
        using var file = File.Create(Path.Combine(directory, name));
        if (!valid)
        {
            file.Write("not a model"u8);
            return;
        }
        using var gzip = new GZipStream(file, CompressionLevel.Fastest);
        gzip.Write("placeholder model"u8);
    }

    private void Archive(string name, bool valid = true) =>
        WriteArchive(Path.Combine(_root.FullName, "DeepFilterNet", "Native"), name, valid);

    private DeepFilterNetProcessor NewProcessor() =>
        new(NullLogger<DeepFilterNetProcessor>.Instance, 15f, _root.FullName);

    private static async Task Until(Func<bool> condition)
    {
        for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(10))
            Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
    }

    /// <summary>Output level relative to input over the last half second of two seconds of steady noise.</summary>
    private static double NoiseGain(IDeepFilterNetProcessor processor, int captureSamples = 2 * 48000 * 2)
    {
        var random = new Random(1);
        var input = Enumerable.Range(0, 2 * 48000 * 2).Select(_ => (float)(0.02 * (random.NextDouble() - 0.5))).ToArray();
        var output = new float[input.Length];
        for (int start = 0; start < input.Length; start += captureSamples)
        {
            int length = Math.Min(captureSamples, input.Length - start);
            processor.ProcessAudio(input.AsSpan(start, length), output.AsSpan(start, length));
        }
        var tail = input.Length - 48000;
        return Math.Sqrt(output[tail..].Sum(x => (double)x * x) / input[tail..].Sum(x => (double)x * x));
    }

    [Fact]
    public async Task AnUnloadablePreferredModelFallsBackToTheOther()
    {
        Archive(Standard);
        Archive(LowLatency, valid: false);
        using var processor = NewProcessor();

        // The load runs in the background; audio passes through meanwhile.
        Assert.False(processor.Initialize(DeepFilterNetModelType.LowLatency));
        await Until(processor.Initialize);

        Assert.False(processor.IsNoiseReductionUnavailable);
        Assert.True(NoiseGain(processor) < 0.5);
        // Captures smaller than one model frame (256 stereo frames against 480) are reduced too.
        Assert.True(NoiseGain(processor, 512) < 0.5);
    }

    [Fact]
    public async Task WithoutAnyModelNoiseReductionIsLatchedOffUntilAnotherModelIsAsked()
    {
        using var processor = NewProcessor();

        Assert.False(processor.Initialize(DeepFilterNetModelType.LowLatency));
        Assert.True(processor.IsNoiseReductionUnavailable);

        // The same model is not tried again, even once it exists; audio passes through untouched.
        Archive(Standard);
        Archive(LowLatency);
        Assert.False(processor.Initialize(DeepFilterNetModelType.LowLatency));
        Assert.Equal(1.0, NoiseGain(processor));
        Assert.True(processor.IsNoiseReductionUnavailable);

        // Asking for the other model is a fresh attempt.
        processor.Initialize(DeepFilterNetModelType.Standard);
        Assert.False(processor.IsNoiseReductionUnavailable);
        await Until(() => processor.Initialize(DeepFilterNetModelType.Standard));
        Assert.True(NoiseGain(processor) < 0.5);
    }
}
