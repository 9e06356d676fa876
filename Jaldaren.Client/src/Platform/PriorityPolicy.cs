using System.Runtime.InteropServices;

namespace JaldaRen.Client.Platform;

/// <summary>
/// Process and thread scheduling for the audio streaming path:
/// <list type="bullet">
///   <item><see cref="SetHighPriorityClass"/> — the process priority class.</item>
///   <item><see cref="AssertRealtimeScheduling"/> — the priority class plus opting the process out of power
///     throttling (EcoQoS and, where accepted, timer-resolution throttling).</item>
///   <item><see cref="RunMmcssThread"/> — runs work on a dedicated thread registered with an MMCSS task.</item>
/// </list>
/// Each step is best-effort: a failure here only degrades timing, never the stream itself, so failures warn
/// or are ignored instead of faulting the stream.
/// </summary>
static class PriorityPolicy
{
    public enum AVRT_PRIORITY
    {
        AVRT_PRIORITY_LOW = -1,
        AVRT_PRIORITY_NORMAL,
        AVRT_PRIORITY_HIGH,
        AVRT_PRIORITY_CRITICAL
    }

    const uint HIGH_PRIORITY_CLASS = 0x00000080;
    const uint ABOVE_NORMAL_PRIORITY_CLASS = 0x00008000;

    const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;
    const int ProcessPowerThrottling = 4; // PROCESS_INFORMATION_CLASS.ProcessPowerThrottling

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetPriorityClass(nint hProcess, uint priorityClass);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetPriorityClass(nint hProcess);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(nint hProcess, int processInformationClass,
        ref PROCESS_POWER_THROTTLING_STATE processInformation, uint processInformationSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessInformation(nint hProcess, int processInformationClass,
        ref PROCESS_POWER_THROTTLING_STATE processInformation, uint processInformationSize);

    [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint AvSetMmThreadCharacteristicsW(string taskName, out uint taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    static extern bool AvRevertMmThreadCharacteristics(nint avrtHandle);

    [DllImport("avrt.dll", SetLastError = true)]
    static extern bool AvSetMmThreadPriority(nint avrtHandle, AVRT_PRIORITY priority);

    /// <summary>
    /// True when the process runs neither in HIGH_PRIORITY_CLASS nor in the ABOVE_NORMAL fallback that
    /// <see cref="SetHighPriorityClass"/> uses when HIGH is refused.
    /// </summary>
    public static bool PriorityClassDegraded()
    {
        try
        {
            uint priorityClass = GetPriorityClass(GetCurrentProcess());
            // GetPriorityClass returns 0 on failure, so an unreadable class is not reported as
            // degraded.
            return priorityClass != 0 // 0 means the query failed — not a degradation
                && priorityClass != HIGH_PRIORITY_CLASS
                && priorityClass != ABOVE_NORMAL_PRIORITY_CLASS;
        }
        catch
        {
            return false;
        }
    }

    public static void AssertRealtimeScheduling()
    {
        // The priority class is set first and on its own, so a throttling failure below cannot
        // undo it.
        SetHighPriorityClass();
        try
        {
            // Opt out of execution-speed and timer-resolution throttling; if that is refused, fall back to
            // opting out of execution-speed throttling only.
            if (!SetThrottlingOptOut(PROCESS_POWER_THROTTLING_EXECUTION_SPEED | PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION))
                SetThrottlingOptOut(PROCESS_POWER_THROTTLING_EXECUTION_SPEED);
        }
        catch { }
    }

    static bool SetThrottlingOptOut(uint controlMask)
    {
        var state = new PROCESS_POWER_THROTTLING_STATE
        {
            Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
            ControlMask = controlMask,
            StateMask = 0
        };
        // The size passed must match the three-uint struct (12 bytes), or the call fails.
        return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling,
            ref state, (uint)Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
    }

    /// <summary>True when execution-speed throttling (EcoQoS) is in effect for the process (ControlMask and
    /// StateMask bits both set), false when it is not, null when the state cannot be queried.</summary>
    public static bool? ExecutionSpeedThrottled()
    {
        try
        {
            var state = new PROCESS_POWER_THROTTLING_STATE
            {
                Version = PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = 0,
                StateMask = 0
            };
            if (GetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling,
                ref state, (uint)Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>()))
                return (state.ControlMask & PROCESS_POWER_THROTTLING_EXECUTION_SPEED) != 0
                    && (state.StateMask & PROCESS_POWER_THROTTLING_EXECUTION_SPEED) != 0;
        }
        catch { }
        return null;
    }

    /// <summary>Try HIGH_PRIORITY_CLASS first, fall back to ABOVE_NORMAL if the platform refuses.</summary>
    public static void SetHighPriorityClass()
    {
        try
        {
            nint process = GetCurrentProcess();
            // HIGH can be refused by the platform; ABOVE_NORMAL is then the best available, and
            // PriorityClassDegraded treats both as acceptable.
            if (!SetPriorityClass(process, HIGH_PRIORITY_CLASS))
                SetPriorityClass(process, ABOVE_NORMAL_PRIORITY_CLASS);
        }
        catch
        {
        }
    }

    /// <summary>Run <paramref name="body"/> on a dedicated background thread registered with MMCSS. The body
    /// must poll <paramref name="cancellationToken"/>; the registration is reverted when the body returns.</summary>
    public static Task RunMmcssThread(string name, string mmcssProfile, AVRT_PRIORITY avrtPriority,
        Action<CancellationToken> body, CancellationToken cancellationToken, Action<string>? onWarning = null)
    {
        // Continuations run asynchronously so that an awaiter resuming on TrySetResult does not
        // run on the MMCSS thread and extend its registration.
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            Thread.CurrentThread.IsBackground = true;
            nint handle = nint.Zero;
            try
            {
                // A zero handle means registration failed; the body still runs, only at normal
                // thread priority, and nothing is reverted afterwards.
                handle = AvSetMmThreadCharacteristicsW(mmcssProfile, out _);
                if (handle == nint.Zero)
                    onWarning?.Invoke($"MMCSS registration failed for {name} (error {Marshal.GetLastWin32Error()})");
                else if (!AvSetMmThreadPriority(handle, avrtPriority))
                    onWarning?.Invoke($"MMCSS priority set failed for {name} (error {Marshal.GetLastWin32Error()})");

                // The body runs on this thread, so it keeps the MMCSS registration for as long as
                // it runs, and the task completes only when it returns.
                body(cancellationToken);
                tcs.TrySetResult(null);
            }
            catch (Exception ex)
            {
                // An exception from the body faults the returned task instead of escaping the
                // thread, where it would bring the process down.
                tcs.TrySetException(ex);
            }
            finally
            {
                // Revert only a handle that was actually obtained; a failed revert is ignored
                // because the thread is about to end anyway.
                if (handle != nint.Zero)
                {
                    try { AvRevertMmThreadCharacteristics(handle); }
                    catch { }
                }
            }
        }) { Name = name };
        thread.Start();
        return tcs.Task;
    }
}
