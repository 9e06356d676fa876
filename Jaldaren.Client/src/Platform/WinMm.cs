using System.Runtime.InteropServices;

namespace JaldaRen.Client.Platform;

/// <summary>
/// The system timer period: 1 ms while a stream is open, so sleeps and waits on the audio path
/// wake on time. Every <see cref="BeginPeriod"/> must be paired with one <see cref="EndPeriod"/>.
/// Best-effort like <see cref="PriorityPolicy"/>: a failure only degrades timing.
/// </summary>
static class WinMm
{
    const uint PeriodMs = 1;

    [DllImport("winmm.dll")]
    static extern uint timeBeginPeriod(uint uPeriod);

    [DllImport("winmm.dll")]
    static extern uint timeEndPeriod(uint uPeriod);

    public static void BeginPeriod()
    {
        try { timeBeginPeriod(PeriodMs); }
        catch { }
    }

    public static void EndPeriod()
    {
        try { timeEndPeriod(PeriodMs); }
        catch { }
    }
}
