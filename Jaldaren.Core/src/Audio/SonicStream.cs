namespace JaldaRen.Core.Audio;

/// <summary>
/// Speeds interleaved float audio up without changing its pitch (pitch-synchronous
/// overlap-add). For each cycle it finds the pitch period of the input, cross-fades one period
/// into the next (removing one period), then copies enough input unchanged that input over
/// output equals <see cref="Speed"/>. A cycle needs two of the longest periods of input, so some
/// input is held back until enough has arrived. At speed 1 all input passes straight through.
/// </summary>
public sealed class SonicStream
{
    private const int MinPitchHz = 65;
    private const int MaxPitchHz = 400;

    /// <summary>Decimation of the coarse pitch search.</summary>
    private const int Skip = 4;

    private readonly int _channels;
    private readonly int _minPeriod;
    private readonly int _maxPeriod;
    private readonly int _maxRequired;
    private float[] _input;
    private int _inputFrames;
    private float[] _output;
    private int _outputFrames;
    private double _copyFrames;

    public SonicStream(int sampleRate, int channels)
    {
        _channels = channels;
        _minPeriod = sampleRate / MaxPitchHz;
        _maxPeriod = sampleRate / MinPitchHz;
        _maxRequired = 2 * _maxPeriod;
        _input = new float[4 * _maxRequired * channels];
        _output = new float[4 * _maxRequired * channels];
    }

    /// <summary>Input frames consumed per output frame; 1 or more (speeds above 2 act as 2).</summary>
    public float Speed { get; set; } = 1f;

    /// <summary>Processed frames ready for <see cref="ReadFloat"/>.</summary>
    public int FramesAvailable => _outputFrames;

    /// <summary>Frames held inside: input not yet processed plus output not yet read.</summary>
    public int BufferedFrames => _inputFrames + _outputFrames;

    /// <summary>True when nothing is held inside.</summary>
    public bool IsIdle => _inputFrames == 0 && _outputFrames == 0;

    /// <summary>Adds <paramref name="frames"/> interleaved frames and processes what it can.</summary>
    public void WriteFloat(ReadOnlySpan<float> samples, int frames)
    {
        Append(ref _input, ref _inputFrames, samples[..(frames * _channels)]);
        Process();
    }

    /// <summary>Reads up to <paramref name="frames"/> processed frames; returns the count read.</summary>
    public int ReadFloat(Span<float> samples, int frames)
    {
        var n = Math.Min(frames, _outputFrames);
        var count = n * _channels;
        _output.AsSpan(0, count).CopyTo(samples);
        _output.AsSpan(count, (_outputFrames - n) * _channels).CopyTo(_output);
        _outputFrames -= n;
        return n;
    }

    /// <summary>Drops all held audio.</summary>
    public void Clear()
    {
        _inputFrames = 0;
        _outputFrames = 0;
        _copyFrames = 0;
    }

    private void Process()
    {
        var ch = _channels;
        var speed = Math.Min(Speed, 2f);
        var pos = 0;
        if (speed <= 1f)
        {
            pos = _inputFrames;
            _copyFrames = 0;
            Append(ref _output, ref _outputFrames, _input.AsSpan(0, pos * ch));
        }

        while (pos < _inputFrames)
        {
            if (_copyFrames >= 1)
            {
                var n = Math.Min((int)_copyFrames, _inputFrames - pos);
                Append(ref _output, ref _outputFrames, _input.AsSpan(pos * ch, n * ch));
                pos += n;
                _copyFrames -= n;
                continue;
            }

            if (_inputFrames - pos < _maxRequired)
            {
                break;
            }

            // Period p: p frames out for 2p in, then p(2 - s)/(s - 1) copied, so in/out = s.
            var period = FindPeriod(pos);
            EnsureCapacity(ref _output, _outputFrames + period);
            var a = pos * ch;
            var b = (pos + period) * ch;
            var o = _outputFrames * ch;
            for (var t = 0; t < period; t++)
            {
                var w = (float)t / period;
                for (var c = 0; c < ch; c++, a++, b++)
                {
                    _output[o++] = _input[a] * (1f - w) + _input[b] * w;
                }
            }

            _outputFrames += period;
            pos += 2 * period;
            _copyFrames += period * (2 - speed) / (speed - 1);
        }

        _input.AsSpan(pos * ch, (_inputFrames - pos) * ch).CopyTo(_input);
        _inputFrames -= pos;
    }

    /// <summary>
    /// Pitch period at <paramref name="pos"/> by the average magnitude difference of the channel
    /// mix: a coarse search on every Skip-th frame, then a fine search around its best.
    /// </summary>
    private int FindPeriod(int pos)
    {
        var best = BestPeriod(pos, _minPeriod, _maxPeriod, Skip);
        return BestPeriod(pos, Math.Max(_minPeriod, best - Skip), Math.Min(_maxPeriod, best + Skip), 1);
    }

    private int BestPeriod(int pos, int from, int to, int step)
    {
        var best = from;
        var bestDiff = double.MaxValue;
        for (var period = from; period <= to; period += step)
        {
            double diff = 0;
            for (var t = 0; t < period; t += step)
            {
                diff += Math.Abs(Mix(pos + t) - Mix(pos + period + t));
            }

            diff /= period;
            if (diff < bestDiff)
            {
                bestDiff = diff;
                best = period;
            }
        }

        return best;
    }

    private float Mix(int frame)
    {
        var sum = 0f;
        for (var c = 0; c < _channels; c++)
        {
            sum += _input[frame * _channels + c];
        }

        return sum;
    }

    private void Append(ref float[] buffer, ref int frames, ReadOnlySpan<float> samples)
    {
        EnsureCapacity(ref buffer, frames + samples.Length / _channels);
        samples.CopyTo(buffer.AsSpan(frames * _channels));
        frames += samples.Length / _channels;
    }

    private void EnsureCapacity(ref float[] buffer, int frames)
    {
        if (buffer.Length < frames * _channels)
        {
            Array.Resize(ref buffer, Math.Max(frames * _channels, buffer.Length * 2));
        }
    }
}
