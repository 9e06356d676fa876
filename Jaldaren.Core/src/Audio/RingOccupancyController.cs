namespace JaldaRen.Core.Audio;

/// <summary>
/// Keeps the total buffered audio (driver ring + jitter queue + catch-up staging) near its target
/// depth. Each control frame reports the occupancy; over a window of frames the controller takes
/// the trough (the standing latency, free of arrival jitter) and steers a small resampling ratio
/// toward the target with a proportional term plus an integral term that learns the clock skew
/// between sender and consumer. A trough well above the target asks for a drain, and occupancy
/// past the hard cap asks for a shed.
/// </summary>
public sealed class RingOccupancyController
{
    private const double TargetMs = 60.0;
    private const double LowLatencyTargetMs = 20.0;
    private const double DrainMarginMs = 40.0;
    private const double LowLatencyDrainMarginMs = 20.0;
    private const double HardCapMs = 1500.0;

    /// <summary>Control frames per measurement window (20 ms frames: one second).</summary>
    private const int WindowFrames = 50;

    /// <summary>Largest deviation of the ratio from 1.0 (0.5%, a pitch change below 9 cents).</summary>
    private const double MaxDeviation = 0.005;

    /// <summary>Ratio correction per ms of trough error.</summary>
    private const double ProportionalGain = 0.00005;

    /// <summary>Skew estimate change per ms of trough error, per window.</summary>
    private const double IntegralGain = 0.000002;

    /// <summary>Largest change of the applied ratio per chunk, so the pitch never steps.</summary>
    private const double SlewPerChunk = 0.00002;

    private double _targetMs = TargetMs;
    private double _drainMarginMs = DrainMarginMs;
    private int _windowFrames;
    private double _windowTrough;
    private double _windowPeak;
    private bool _settling;

    /// <summary>Lowest total occupancy of the last completed window, in ms.</summary>
    public double TroughMs { get; private set; }

    /// <summary>Highest total occupancy of the last completed window, in ms.</summary>
    public double PeakMs { get; private set; }

    /// <summary>Output/input ratio handed out by the last <see cref="NextChunkRatio"/>.</summary>
    public double AppliedRatio { get; private set; } = 1.0;

    /// <summary>Output/input ratio the control loop asks for; the applied ratio slews toward it.</summary>
    public double CommandedRatio { get; private set; } = 1.0;

    /// <summary>Estimated sender clock surplus over the consumer (0.0001 = sender 0.01% fast).</summary>
    public double SkewEstimate { get; private set; }

    /// <summary>Surplus to drain, in ms, of the last Drain decision.</summary>
    public double LastCatchUpMs { get; private set; }

    /// <summary>Audio to cut, in ms, of the last Shed decision.</summary>
    public double LastShedCutMs { get; private set; }

    /// <summary>Low latency (USB) targets 20 ms and drains from 20 ms of surplus; otherwise 60 ms and 40 ms.</summary>
    public void SetLowLatencyMode(bool enabled)
    {
        _targetMs = enabled ? LowLatencyTargetMs : TargetMs;
        _drainMarginMs = enabled ? LowLatencyDrainMarginMs : DrainMarginMs;
    }

    /// <summary>
    /// A stream (re)starts: the buffer is priming, so the first window only measures. The skew
    /// estimate is kept, as the sender's clock has not changed.
    /// </summary>
    public void NotifyStreamStart()
    {
        ClearWindow();
        _settling = true;
    }

    /// <summary>Forgets all history, including the skew estimate.</summary>
    public void Reset()
    {
        ClearWindow();
        _settling = false;
        TroughMs = 0;
        PeakMs = 0;
        AppliedRatio = 1.0;
        CommandedRatio = 1.0;
        SkewEstimate = 0;
        LastCatchUpMs = 0;
        LastShedCutMs = 0;
    }

    /// <summary>
    /// Takes one control frame's total buffered audio (negative when unknown) and decides.
    /// </summary>
    public RingControlAction OnFrame(double totalMs)
    {
        if (totalMs < 0)
        {
            return RingControlAction.Hold;
        }

        if (totalMs > HardCapMs)
        {
            // Cut back to the target; the window restarts on the audio that remains.
            LastShedCutMs = totalMs - _targetMs;
            ClearWindow();
            return RingControlAction.Shed;
        }

        _windowTrough = _windowFrames == 0 ? totalMs : Math.Min(_windowTrough, totalMs);
        _windowPeak = _windowFrames == 0 ? totalMs : Math.Max(_windowPeak, totalMs);
        if (++_windowFrames < WindowFrames)
        {
            return RingControlAction.Hold;
        }

        TroughMs = _windowTrough;
        PeakMs = _windowPeak;
        ClearWindow();
        if (_settling)
        {
            _settling = false;
            return RingControlAction.Hold;
        }

        var errorMs = TroughMs - _targetMs;
        if (errorMs > _drainMarginMs)
        {
            // The drain removes the surplus, so it is kept out of the skew estimate.
            LastCatchUpMs = errorMs;
            return RingControlAction.Drain;
        }

        SkewEstimate = Math.Clamp(SkewEstimate + IntegralGain * errorMs, -MaxDeviation, MaxDeviation);
        CommandedRatio = Math.Clamp(1.0 - SkewEstimate - ProportionalGain * errorMs, 1.0 - MaxDeviation, 1.0 + MaxDeviation);
        return RingControlAction.Hold;
    }

    /// <summary>
    /// Ratio (output/input) for the next chunk: below 1 shortens the audio and lowers
    /// occupancy, above 1 lengthens it.
    /// </summary>
    public double NextChunkRatio()
    {
        AppliedRatio += Math.Clamp(CommandedRatio - AppliedRatio, -SlewPerChunk, SlewPerChunk);
        return AppliedRatio;
    }

    private void ClearWindow()
    {
        _windowFrames = 0;
        _windowTrough = 0;
        _windowPeak = 0;
    }
}
