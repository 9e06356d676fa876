/*
 * Feeds a stereo 1 kHz sine through AsynchronousResampler in uneven chunks at a fixed ratio, then
 * checks the output is the same sine sampled at the stretched positions and checks Reset at ratio
 * 1.
 */
using JaldaRen.Core.Audio;

namespace Jaldaren.Tests.Dsp;

public class AsynchronousResamplerTests
{
    private const double Omega = 2 * Math.PI * 1000 / 48000;

    private static float[] Sine(int frames, int start = 0)
    {
        var samples = new float[frames * 2];
        for (var n = 0; n < frames; n++)
        {
            samples[2 * n] = (float)Math.Sin(Omega * (start + n));
            // The right channel is the left negated, so the check below catches any mixing or
            // swapping of channels.
            samples[2 * n + 1] = -samples[2 * n];
        }

        return samples;
    }

    [Fact]
    public void SineStaysASineAcrossChunkBordersAndLengthFollowsRatio()
    {
        var resampler = new AsynchronousResampler(48000, 2);
        // About 0.996 input frames per output frame, so the output runs about 0.4% longer.
        const double ratio = 1 / 1.004;
        var output = new List<float>();
        var offset = 0;
        foreach (var frames in new[] { 240, 97, 240, 13, 240, 240, 131 })
        {
            output.AddRange(resampler.Resample(Sine(frames, offset), ratio));
            offset += frames;
        }

        // Output frame k sits at input position k * ratio: the fraction carries across calls.
        var outFrames = output.Count / 2;
        // The chunks hold 1201 input frames, and 1201 × 1.004 ≈ 1205.8, so 1202 to 1206 output
        // frames pass.
        Assert.InRange(outFrames, offset / ratio - 4, offset / ratio + 1);
        for (var k = 2; k < outFrames; k++)
        {
            Assert.Equal(Math.Sin(Omega * k * ratio), output[2 * k], 2e-3);
            Assert.Equal(-output[2 * k], output[2 * k + 1]);
        }

        // After Reset the next chunk starts on its own first frame.
        resampler.Reset();
        var restarted = resampler.Resample(Sine(240, 1000), 1.0);
        // At ratio 1 the 240 input frames come out as their first 238, unchanged.
        Assert.Equal(Sine(238, 1000), restarted);
    }
}
