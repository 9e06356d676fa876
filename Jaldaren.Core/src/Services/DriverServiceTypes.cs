/*
 * Defines the types passed around driver communication: diagnostic counters, a snapshot of ring
 * buffer positions and fill level in milliseconds, an exception that may carry a numeric error
 * code, and an event payload for received audio with its frame count, missed bytes and FEC flag.
 */
using System;
namespace Jaldaren.Core.Services;
public readonly record struct DriverDiagnostics(
    ulong FillUnderruns, ulong FillCount, ulong BytesCopied, ulong RingResets, ulong PinTransitions);
public readonly record struct RingSnapshot(bool Valid, uint WritePos, uint ReadPos, double OccupancyMs);
public class DriverCommunicationException : Exception
{
    /// <summary>
    /// Null unless the exception is built with the constructor that takes an error code.
    /// </summary>
    public int? ErrorCode { get; }

    public DriverCommunicationException(string message) : base(message)
    {
    }

    public DriverCommunicationException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public DriverCommunicationException(string message, int errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }
}

public class AudioDataReceivedEventArgs : EventArgs
{
    public byte[] AudioData { get; }
    public int FrameCount { get; }
    public int BytesMissed { get; }
    public bool IsFec { get; }

    public AudioDataReceivedEventArgs(byte[] audioData, int frameCount, int bytesMissed, bool isFec)
    {
        AudioData = audioData;
        FrameCount = frameCount;
        BytesMissed = bytesMissed;
        IsFec = isFec;
    }
}
