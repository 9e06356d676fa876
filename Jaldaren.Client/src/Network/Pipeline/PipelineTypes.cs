/*
 * Defines the immutable records handed between receive stages, a thread-shared counter class for
 * drops and frame timings, and a channel write helper that discards the oldest queued item instead
 * of blocking. The records narrow in order: raw bytes with receive time and tick, decrypted bytes,
 * parsed audio fields, then PCM frames. Callers report drops and timings through the Record
 * methods. SnapshotAndResetWindow reads the drop totals without clearing them, but zeroes the age
 * and df window fields.
 */
using System.Net;
using System.Threading.Channels;

namespace Jaldaren.Client.Network.Pipeline;

public readonly record struct RawPacket(byte[] Data, IPEndPoint RemoteEndPoint, DateTime ReceivedTime, long ReceivedTick);
public readonly record struct DecryptedPacket(byte[] Data, IPEndPoint RemoteEndPoint, DateTime ReceivedTime);
public readonly record struct ParsedAudioPacket(byte[] AudioData, int PacketNumber, int LastMilliMod, IPEndPoint RemoteEndPoint, DateTime ReceivedTime, bool IsUsbMode, bool IsShutdownRequest);
/// <summary>
/// IsUsb is the only member with a default, so constructions that omit it get false.
/// </summary>
public readonly record struct AudioFrame(byte[] PcmData, int FrameCount, int BytesMissed, bool UsedFec, IPEndPoint RemoteEndPoint, int LastMilliMod, long ReceivedTick, bool IsUsb = false);

/// <summary>
/// Latency / drop instrumentation for the receive pipeline. Drops and frame ages are recorded
/// here; a rolling window is snapshotted and reset on demand. Counters are Interlocked-updated
/// from multiple threads and read approximately, which is fine for diagnostics.
/// </summary>
public sealed class PipelineDiagnostics
{
    /// <summary>
    /// These drop totals are cumulative; SnapshotAndResetWindow only reads them, so they grow for
    /// the life of the instance.
    /// </summary>
    private long _rawChannelDrops;
    private long _decodedChannelDrops;
    private long _audioChannelDrops;
    private long _staleFramesDropped;
    private long _staleFramesSkippedDf;
    private long _shedFramesDropped;
    private long _latePacketsDropped;

    // Rolling window (reset on each snapshot)
    private long _maxSinkAgeMs;
    private long _sinkAgeSumMs;
    private long _sinkFrames;
    private long _dfFrames;
    private long _dfTimeSumMs;
    private long _dfTimeMaxMs;

    public void RecordRawChannelDrop(int count) => Interlocked.Add(ref _rawChannelDrops, count);
    public void RecordDecodedChannelDrop(int count) => Interlocked.Add(ref _decodedChannelDrops, count);
    public void RecordAudioChannelDrop(int count) => Interlocked.Add(ref _audioChannelDrops, count);

    public void RecordStaleFrameDropped() => Interlocked.Increment(ref _staleFramesDropped);
    public void RecordStaleFrameSkippedDf() => Interlocked.Increment(ref _staleFramesSkippedDf);
    public void RecordShedFrameDropped() => Interlocked.Increment(ref _shedFramesDropped);
    public void RecordLatePacketDropped() => Interlocked.Increment(ref _latePacketsDropped);

    /// <summary>
    /// Only these two totals have properties; the others are visible only through the snapshot
    /// string.
    /// </summary>
    public long StaleFramesDropped => Interlocked.Read(ref _staleFramesDropped);
    public long LatePacketsDropped => Interlocked.Read(ref _latePacketsDropped);

    public void RecordSinkFrameAge(long ageMs)
    {
        Interlocked.Increment(ref _sinkFrames);
        Interlocked.Add(ref _sinkAgeSumMs, ageMs);
        // Interlocked has no max operation, so the maximum goes through the compare-exchange loop
        // below.
        InterlockedMax(ref _maxSinkAgeMs, ageMs);
    }

    public void RecordDfProcessing(long elapsedMs)
    {
        Interlocked.Increment(ref _dfFrames);
        Interlocked.Add(ref _dfTimeSumMs, elapsedMs);
        InterlockedMax(ref _dfTimeMaxMs, elapsedMs);
    }

    /// <summary>
    /// Retries until the stored value is at least value. Example: stored 40, value 55, but another
    /// thread writes 60 first; CompareExchange returns 60, which becomes snapshot, and the loop
    /// ends because 55 is not greater than 60.
    /// </summary>
    private static void InterlockedMax(ref long location, long value)
    {
        long snapshot = Interlocked.Read(ref location);
        while (value > snapshot)
        {
            long original = Interlocked.CompareExchange(ref location, value, snapshot);
            if (original == snapshot)
                break;
            snapshot = original;
        }
    }

    /// <summary>
    /// Returns a concise summary of the rolling window and resets it for the next period.
    /// </summary>
    public string SnapshotAndResetWindow()
    {
        // Each field is exchanged on its own, so a Record call that lands between exchanges can
        // have its count in this window and its sum in the next.
        long frames = Interlocked.Exchange(ref _sinkFrames, 0);
        long ageSumMs = Interlocked.Exchange(ref _sinkAgeSumMs, 0);
        long maxAgeMs = Interlocked.Exchange(ref _maxSinkAgeMs, 0);
        long dfFrames = Interlocked.Exchange(ref _dfFrames, 0);
        long dfSumMs = Interlocked.Exchange(ref _dfTimeSumMs, 0);
        long dfMaxMs = Interlocked.Exchange(ref _dfTimeMaxMs, 0);

        // With no frames the average is 0 rather than a division by zero; for example 300 ms over
        // 4 frames gives 75.
        double ageAvg = frames > 0 ? (double)ageSumMs / frames : 0;
        double dfAvg = dfFrames > 0 ? (double)dfSumMs / dfFrames : 0;

        return $"age avg={ageAvg:F0}ms max={maxAgeMs}ms (n={frames}); " +
               $"df avg={dfAvg:F1}ms max={dfMaxMs}ms (n={dfFrames}); " +
               $"drops stale={Interlocked.Read(ref _staleFramesDropped)} " +
               $"shed={Interlocked.Read(ref _shedFramesDropped)} " +
               $"late={Interlocked.Read(ref _latePacketsDropped)} " +
               $"dfSkip={Interlocked.Read(ref _staleFramesSkippedDf)} " +
               $"ch raw={Interlocked.Read(ref _rawChannelDrops)}/dec={Interlocked.Read(ref _decodedChannelDrops)}/audio={Interlocked.Read(ref _audioChannelDrops)}";
    }
}

/// <summary>
/// Channel write helper that evicts the oldest queued item when the channel is full (drop-oldest),
/// so producers never block.
/// </summary>
public static class ChannelExtensions
{
    /// <summary>
    /// Returns how many queued items were evicted. If TryWrite fails on all 64 attempts, the item
    /// is not written and the call returns the evictions made so far.
    /// </summary>
    public static int WriteDroppingOldest<T>(this Channel<T> channel, T item)
    {
        int dropped = 0;

        for (int attempt = 0; attempt < 64; attempt++)
        {
            if (channel.Writer.TryWrite(item))
                return dropped;

            // Channel full: evict the oldest and retry
            if (channel.Reader.TryRead(out _))
                dropped++;
        }

        return dropped;
    }
}
