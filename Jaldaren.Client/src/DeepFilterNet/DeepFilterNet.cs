/*
 * Wraps a native library loaded as "df" through P/Invoke. A state handle is created from a model
 * path, an attenuation limit and a log level, then passed to every other call (frame length, frame
 * processing, settings and log draining). DFStateHandle owns that native state and calls df_free
 * when it is released. The helpers turn a null create result or an implausible frame length into
 * exceptions, and free each log message after reading it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Jaldaren.Client.DeepFilterNet;

/// <summary>
/// Zero and -1 count as invalid, so a null result from df_create makes IsInvalid true and
/// ReleaseHandle is never run for it.
/// </summary>
internal sealed class DFStateHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// Passing true marks the handle as owning the native state, so disposal or finalization frees
    /// it.
    /// </summary>
    public DFStateHandle() : base(true) { }

    protected override bool ReleaseHandle()
    {
        DeepFilterNetNative.df_free(handle);
        return true;
    }
}

internal static class DeepFilterNetNative
{
    private const string Dll = "df";

    [DllImport(Dll, EntryPoint = "df_create", CallingConvention = CallingConvention.Cdecl)]
    private static extern DFStateHandle df_create([MarshalAs(UnmanagedType.LPUTF8Str)] string path, float atten_lim,
      [MarshalAs(UnmanagedType.LPUTF8Str)] string? log_level);

    [DllImport(Dll, EntryPoint = "df_get_frame_length", CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint df_get_frame_length(DFStateHandle st);

    [DllImport(Dll, EntryPoint = "df_process_frame", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe float df_process_frame(DFStateHandle st, float* input, float* output);

    [DllImport(Dll, EntryPoint = "df_set_atten_lim", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void df_set_atten_lim(DFStateHandle st, float limDb);

    [DllImport(Dll, EntryPoint = "df_set_post_filter_beta", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void df_set_post_filter_beta(DFStateHandle st, float beta);

    [DllImport(Dll, EntryPoint = "df_next_log_msg", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint df_next_log_msg(DFStateHandle st); // char* owned by lib; free with df_free_log_msg

    [DllImport(Dll, EntryPoint = "df_free_log_msg", CallingConvention = CallingConvention.Cdecl)]
    private static extern void df_free_log_msg(nint p);

    [DllImport(Dll, EntryPoint = "df_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void df_free(nint model);

    // ---------- high-level helpers ----------

    internal static DFStateHandle Create(string modelPath, float attenLimitDb, string logLevel = "info")
    {
        var h = df_create(modelPath, attenLimitDb, logLevel);
        if (h.IsInvalid) throw new InvalidOperationException("df_create returned null. Check model path and df.dll.");
        return h;
    }

    internal static int GetFrameLength(DFStateHandle st)
    {
        var fl = df_get_frame_length(st);
        // Both branches widen to ulong, so the range check below compares one type on 32- and
        // 64-bit processes; for example, 480 stays 480.
        var l = Environment.Is64BitProcess ? fl.ToUInt64() : fl.ToUInt32();
        // Rejects 0 and anything above one million, so the checked cast to int cannot overflow.
        if (l == 0 || l > 1_000_000) throw new InvalidOperationException($"Unexpected frame length: {l}");
        return checked((int)l);
    }

    internal static void DrainLogs(DFStateHandle st, Action<string> sink)
    {
        while (true)
        {
            // Pulls messages until the library returns a null pointer, meaning the queue is empty.
            var p = df_next_log_msg(st);
            if (p == IntPtr.Zero) break;
            try
            {
                // Messages are read as UTF-8, like the create arguments are marshalled.
                var s = Marshal.PtrToStringUTF8(p);
                // Blank or whitespace-only messages are skipped, but the finally block still frees
                // them, even when sink throws.
                if (!string.IsNullOrWhiteSpace(s)) sink(s);
            }
            finally
            {
                df_free_log_msg(p);
            }
        }
    }
}
