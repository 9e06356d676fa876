namespace JaldaRen.Core.Audio;

/// <summary>
/// Streaming resampler for interleaved float audio with a ratio that may change on every call.
/// Cubic (Catmull-Rom) interpolation; the read position, fraction included, and the few input
/// frames the interpolation still needs carry over from one call to the next, so consecutive
/// chunks join without a seam.
/// </summary>
public sealed class AsynchronousResampler
{
    private readonly int _channels;
    private float[] _tail;
    private int _tailFrames;
    private double _position;
    private bool _primed;

    /// <param name="sampleRate">Rate of the stream; input and output share it, the ratio is relative.</param>
    /// <param name="channels">Interleaved channels per frame.</param>
    public AsynchronousResampler(int sampleRate, int channels)
    {
        _channels = channels;
        _tail = new float[4 * channels];
    }

    /// <summary>
    /// Resamples one chunk. <paramref name="ratio"/> is the input frames consumed per output
    /// frame, so the output holds about input / ratio frames.
    /// </summary>
    public float[] Resample(ReadOnlySpan<float> input, double ratio)
    {
        var ch = _channels;
        var inFrames = input.Length / ch;
        if (!_primed)
        {
            if (inFrames == 0)
            {
                return [];
            }

            // The first frame stands in for the frame before it, so output starts on input frame 0.
            input[..ch].CopyTo(_tail);
            _tailFrames = 1;
            _position = 1;
            _primed = true;
        }

        var total = _tailFrames + inFrames;
        var work = new float[total * ch];
        _tail.AsSpan(0, _tailFrames * ch).CopyTo(work);
        input[..(inFrames * ch)].CopyTo(work.AsSpan(_tailFrames * ch));

        var output = new float[Math.Max(0, (int)((total - _position) / ratio) + 1) * ch];
        var written = 0;
        var p = _position;
        // Each output frame interpolates frames i-1 .. i+2 around position p.
        for (var i = (int)p; i + 2 < total && written < output.Length; i = (int)p)
        {
            var t = (float)(p - i);
            var b = (i - 1) * ch;
            for (var c = 0; c < ch; c++)
            {
                float xm1 = work[b + c], x0 = work[b + ch + c], x1 = work[b + 2 * ch + c], x2 = work[b + 3 * ch + c];
                output[written++] = x0 + 0.5f * t * (x1 - xm1 + t * (2f * xm1 - 5f * x0 + 4f * x1 - x2 + t * (3f * (x0 - x1) + x2 - xm1)));
            }

            p += ratio;
        }

        // Keep the frames from the one before the read position onward for the next call.
        var keep = Math.Min((int)p - 1, total);
        _tailFrames = total - keep;
        if (_tail.Length < _tailFrames * ch)
        {
            _tail = new float[_tailFrames * ch];
        }

        work.AsSpan(keep * ch).CopyTo(_tail);
        _position = p - keep;
        return written == output.Length ? output : output[..written];
    }

    /// <summary>Drops the carried frames and position; the next call starts afresh.</summary>
    public void Reset()
    {
        _tailFrames = 0;
        _position = 0;
        _primed = false;
    }
}
