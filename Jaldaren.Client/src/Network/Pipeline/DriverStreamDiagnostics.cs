using System.Globalization;
using System.Text;
using Jaldaren.Core.Services;

namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// Per-stream view of the driver's lifetime diagnostic counters. The first sample after
/// <see cref="Reset"/> is the baseline; later samples add what the counters grew by since the
/// previous one, and the underruns are also kept per slot (elapsed whole seconds since the stream
/// started). Counters that went backwards (driver reloaded) restart from zero.
/// </summary>
public sealed class DriverStreamDiagnostics
{
    private DriverDiagnostics? _last;
    private readonly List<(long Slot, long Count)> _underrunSeries = [];

    /// <summary>True once a sample has been accepted this stream.</summary>
    public bool HasData => _last.HasValue;

    public long Underruns { get; private set; }
    public long RingResets { get; private set; }
    public long PinTransitions { get; private set; }

    public void Reset()
    {
        _last = null;
        _underrunSeries.Clear();
        Underruns = 0;
        RingResets = 0;
        PinTransitions = 0;
    }

    public void Accept(DriverDiagnostics diag, long slot)
    {
        if (_last is not { } last)
        {
            _last = diag;
            return;
        }

        _last = diag;
        var underruns = Delta(last.FillUnderruns, diag.FillUnderruns);
        Underruns += underruns;
        RingResets += Delta(last.RingResets, diag.RingResets);
        PinTransitions += Delta(last.PinTransitions, diag.PinTransitions);

        if (underruns == 0)
            return;

        // Samples arrive in slot order, so a repeated slot can only be the last entry.
        if (_underrunSeries.Count > 0 && _underrunSeries[^1].Slot == slot)
            _underrunSeries[^1] = (slot, _underrunSeries[^1].Count + underruns);
        else
            _underrunSeries.Add((slot, underruns));
    }

    /// <summary>
    /// The underrun series as comma-separated "second:count" pairs (seconds without underruns
    /// left out), cut at a whole pair so it never exceeds <paramref name="maxChars"/>.
    /// </summary>
    public (string Series, bool Truncated) EncodeSeries(int maxChars)
    {
        var sb = new StringBuilder();
        foreach (var (slot, count) in _underrunSeries)
        {
            var entry = string.Create(CultureInfo.InvariantCulture, $"{(sb.Length > 0 ? "," : "")}{slot}:{count}");
            if (sb.Length + entry.Length > maxChars)
                return (sb.ToString(), true);
            sb.Append(entry);
        }

        return (sb.ToString(), false);
    }

    private static long Delta(ulong previous, ulong current)
        => (long)(current >= previous ? current - previous : current);
}
