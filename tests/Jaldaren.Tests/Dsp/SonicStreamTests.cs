/*
 * Runs a stereo 440 Hz tone through SonicStream at speed 1.15 in 240-frame chunks and checks that
 * the output shortens by the speed while keeping its pitch and a smooth waveform. A second test
 * checks that input is held until a cycle fits, that speed 1 flushes it unchanged, and that Clear
 * empties it.
 */
using JaldaRen.Core.Audio;

namespace Jaldaren.Tests.Dsp;

public class SonicStreamTests
{
    private const double Omega = 2 * Math.PI * 440 / 48000;

    private static float[] Tone(int frames, int start)
    {
        var samples = new float[frames * 2];
        for (var n = 0; n < frames; n++)
        {
            samples[2 * n] = (float)Math.Sin(Omega * (start + n));
            // The right channel is half the left, checked per frame below to catch channel mixing.
            samples[2 * n + 1] = 0.5f * samples[2 * n];
        }

        return samples;
    }

    private static List<float> Run(SonicStream sonic, float[] input, List<float> output)
    {
        sonic.WriteFloat(input, input.Length / 2);
        var read = new float[sonic.FramesAvailable * 2];
        Assert.Equal(read.Length / 2, sonic.ReadFloat(read, sonic.FramesAvailable));
        output.AddRange(read);
        return output;
    }

    [Fact]
    public void SpeedUpShortensByOneOverSpeedKeepingPitchAndContinuity()
    {
        var sonic = new SonicStream(48000, 2) { Speed = 1.15f };
        var output = new List<float>();
        for (var i = 0; i < 200; i++) Run(sonic, Tone(240, i * 240), output);

        var frames = output.Count / 2;
        // 200 chunks make 48000 input frames, about 41739 at speed 1.15; the lower bound allows
        // for frames still buffered plus one chunk.
        Assert.InRange(frames, (48000 - sonic.BufferedFrames) / 1.15 - 240, 48000 / 1.15 + 1);

        int crossings = 0;
        var maxStep = 0.0;
        for (var k = 1; k < frames; k++)
        {
            if (output[2 * k - 2] < 0 != output[2 * k] < 0) crossings++;
            maxStep = Math.Max(maxStep, Math.Abs(output[2 * k] - output[2 * k - 2]));
            Assert.Equal(0.5f * output[2 * k], output[2 * k + 1], 1e-6);
        }

        // Same pitch: 880 crossings per 48000 frames, in fewer frames; no step beyond the tone's own slope.
        Assert.Equal(880.0 * frames / 48000, crossings, 880.0 * frames / 48000 * 0.02);
        // A unit sine moves at most about Omega (≈0.058) per frame, so a splice that jumps fails
        // this.
        Assert.True(maxStep < Omega * 1.1, $"max step {maxStep}");
    }

    [Fact]
    public void HoldsInputUntilACycleFitsThenFlushesAtSpeedOneAndClears()
    {
        var sonic = new SonicStream(48000, 2) { Speed = 1.15f };
        var output = Run(sonic, Tone(240, 0), []);
        Assert.Empty(output);
        Assert.Equal(240, sonic.BufferedFrames);
        Assert.False(sonic.IsIdle);

        sonic.Speed = 1f;
        Run(sonic, Tone(240, 240), output);
        Assert.True(sonic.IsIdle);
        // At speed 1 the 240 held frames and the 240 new ones come out exactly as written.
        Assert.Equal(Tone(480, 0), output);

        sonic.Speed = 1.15f;
        Run(sonic, Tone(240, 0), output);
        sonic.Clear();
        Assert.True(sonic.IsIdle);
    }
}
