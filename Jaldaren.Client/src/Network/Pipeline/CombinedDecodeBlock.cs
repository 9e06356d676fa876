/*
 * Turns raw received packets into 48 kHz stereo float PCM frames. Each packet is copied,
 * XOR-decrypted and parsed, and its 32-bit wire number is extended into a 64-bit running sequence.
 * In-order packets are decoded at once. Packets that arrive early are held in a sorted list until
 * the gap closes, the list reaches six entries, or 30 ms pass since holding began. Late packets
 * are dropped. One stateful Opus decoder handles every packet, and a gap before a decoded packet
 * yields one FEC frame first. All continuity state is changed only inside Run's call chain,
 * without locks, so Run must have a single caller at a time.
 */
using System.Net;
using System.Threading.Channels;
using Concentus;
using Concentus.Structs;
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Models;
using Jaldaren.Core.Utils;

namespace Jaldaren.Client.Network.Pipeline;

/// <summary>
/// Receive + decode block for Opus packets.
/// Handles packet reordering, loss concealment, and decoding in a single block.
/// Outputs stereo Float32 PCM frames for DeepFilterNet or direct playback.
///
/// Stale-frame protection lives downstream (DF skip / resampler drop on the 120 ms
/// receive-age budget). Loss handling is FEC; only late packets are dropped.
/// </summary>
public sealed class CombinedDecodeBlock : IPipelineBlock
{
    private readonly ChannelReader<RawPacket> _reader;
    private readonly Channel<AudioFrame> _output;
    private readonly PipelineDiagnostics? _diagnostics;
    private readonly ILogger<CombinedDecodeBlock> _logger;
    private readonly OpusDecoder _opusDecoder;
    /// <summary>
    /// Keyed by extended sequence, so Keys[0] is always the lowest held packet and draining or
    /// flushing proceeds in sequence order.
    /// </summary>
    private readonly SortedList<long, HeldPacket> _held = new();

    /// <summary>Reorder hold capacity.</summary>
    private const int MaxHeldPackets = 6;
    /// <summary>Continuity hold timeout in milliseconds.</summary>
    private const long HoldTimeoutMs = 30;
    /// <summary>Sequence jumps larger than this are treated as a stream restart.</summary>
    private const int RestartGapPackets = 500;

    // Stream continuity state
    private long _lastSeq = long.MinValue;
    /// <summary>
    /// Environment.TickCount64 when the current hold window began; the Run loop measures the 30 ms
    /// timeout from it.
    /// </summary>
    private long _firstHeldTick;
    /// <summary>
    /// DateTime.MinValue makes the next packet's age huge, so DecodeAndEmit's recent-activity test
    /// fails and no FEC runs after a start or reset.
    /// </summary>
    private DateTime _lastPacketTime = DateTime.MinValue;
    /// <summary>
    /// Samples per channel of the last decoded frame, used to size the FEC request; 480 is 10 ms at
    /// 48 kHz.
    /// </summary>
    private int _lastFrameCount = 480;
    private long _latePacketsDropped;

    private const int NumChannels = 2;
    private const int SampleRate = 48000;
    private const int FrameSizeBytes = 8; // 2 channels x 4 bytes

    /// <summary>
    /// A packet held back for reorder repair.
    /// </summary>
    private readonly record struct HeldPacket(
        byte[] Payload,
        long Seq,
        DateTime ReceivedTime,
        long ReceivedTick,
        IPEndPoint? RemoteEndPoint,
        int LastMilliMod,
        bool IsUsb);

    public CombinedDecodeBlock(
        ChannelReader<RawPacket> reader,
        Channel<AudioFrame> output,
        ILogger<CombinedDecodeBlock> logger,
        PipelineDiagnostics? diagnostics = null)
    {
        _reader = reader;
        _output = output;
        _diagnostics = diagnostics;
        _logger = logger;

        // The decoder keeps predictive state between packets; it is reset only by a shutdown
        // packet.
        _opusDecoder = new OpusDecoder(SampleRate, NumChannels);
    }

    public Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // LongRunning gives Run its own thread, since it blocks on waits instead of awaiting.
        return Task.Factory.StartNew(() => Run(cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    public void Run(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[COMBINED_DECODE] Starting - SampleRate={Rate}, Channels={Ch}",
            SampleRate, NumChannels);

        // Null unless the tap environment variable is set; disposed when Run exits.
        using var tap = PcmTap.CreateFromEnv("postdecode", _logger);
        Task<bool>? waitTask = null;

        try
        {
            while (true)
            {
                if (_held.Count > 0)
                {
                    // Example: packets first held 12 ms ago leave 30 - 12 = 18 ms to wait for the
                    // missing one.
                    long remaining = HoldTimeoutMs - (Environment.TickCount64 - _firstHeldTick);
                    if (remaining <= 0)
                    {
                        FlushHeld("hold timeout", tap);
                        continue;
                    }

                    // A timed-out wait task is kept rather than recreated, and the same pending
                    // task is later consumed below.
                    waitTask ??= _reader.WaitToReadAsync(cancellationToken).AsTask();
                    bool waited;
                    try
                    {
                        // Task.Wait wraps cancellation in AggregateException; it is rethrown as
                        // OperationCanceledException so the outer handler treats it as shutdown.
                        waited = waitTask.Wait((int)remaining);
                    }
                    catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                    if (!waited)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        FlushHeld("hold timeout", tap);
                        continue;
                    }
                }

                waitTask ??= _reader.WaitToReadAsync(cancellationToken).AsTask();
                // Blocks until data arrives. False means the channel was completed, which ends the
                // loop.
                bool available = waitTask.GetAwaiter().GetResult();
                waitTask = null;
                if (!available)
                {
                    break;
                }

                // The wait only signals availability, so a failed read just loops back.
                if (!_reader.TryRead(out var raw))
                {
                    continue;
                }

                try
                {
                    // Per-packet failures are logged and the loop continues with the next packet.
                    ProcessRawPacket(raw, tap);
                }
                catch (OpusException ex)
                {
                    _logger.LogWarning(ex, "[COMBINED_DECODE] Opus decoding error");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[COMBINED_DECODE] Error processing packet");
                }
            }

            // Only a normal stream end decodes held packets; on cancellation they are discarded.
            FlushHeld("stream end", tap);
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown
        }
        finally
        {
            // Runs on every exit so downstream readers see the output complete.
            _output.Writer.TryComplete();
            _logger.LogInformation("[COMBINED_DECODE] Stopped - late packets dropped: {Late}",
                _latePacketsDropped);
        }
    }

    private void ProcessRawPacket(RawPacket raw, PcmTap? tap)
    {
        // Decrypt the packet (server encrypted before sending on Windows)
        var decrypted = new byte[raw.Data.Length];
        // The XOR runs in place, so it works on a copy and raw.Data stays unchanged.
        Buffer.BlockCopy(raw.Data, 0, decrypted, 0, raw.Data.Length);
        PacketEncryption.XorRecordingPacket(decrypted, decrypted.Length);

        var audioPacket = AudioPacket.FromBytes(decrypted, decrypted.Length);

        int wirePacketNum = audioPacket.Header.PacketNumber;

        // Shutdown packet: drop everything held (its advanced timestamps would
        // otherwise be mistaken for loss, triggering a 60s+ FEC burst) and reset
        // to initial state so late Opus data is never decoded after silence.
        if (wirePacketNum == -1)
        {
            _logger.LogInformation("[COMBINED_DECODE] Shutdown packet received - resetting stream state ({Held} held packet(s) discarded)",
                _held.Count);
            _held.Clear();
            _lastSeq = long.MinValue;
            _lastPacketTime = DateTime.MinValue;
            _lastFrameCount = 480;
            // Clears decoder history so the next stream does not start from the previous stream's
            // state.
            _opusDecoder.ResetState();
            return;
        }

        // The difference is taken in 32 bits so a wire wrap stays continuous. Example: last
        // 2147483647, wire -2147483648 gives an unchecked delta of 1, so seq becomes last + 1.
        long seq = _lastSeq == long.MinValue
            ? wirePacketNum
            : _lastSeq + unchecked(wirePacketNum - (int)_lastSeq);

        var held = new HeldPacket(audioPacket.AudioData, seq, raw.ReceivedTime,
            raw.ReceivedTick, raw.RemoteEndPoint, audioPacket.Header.LastMilliMod,
            wirePacketNum == 1073741824);

        // USB packets follow their own timebase; stream continuity is local-priority only.
        if (held.IsUsb || _lastSeq == long.MinValue)
        {
            // The first packet after start or reset sets _lastSeq without any gap check.
            DecodeAndEmit(held, tap);
            return;
        }

        // Example: _lastSeq 10 and seq 13 give gap 3, so two packets are missing and this one is
        // held.
        long gap = seq - _lastSeq;
        long expected = _lastSeq + 1;

        if (gap == 1)
        {
            DecodeAndEmit(held, tap);
            // The in-order packet may close a gap, so any held successors are decoded right after
            // it.
            DrainHeldInOrder(tap);
            return;
        }

        if (gap > 1)
        {
            long missing = gap - 1;
            // Over 500 missing counts as a restart: held packets go out first, then this one.
            // DecodeAndEmit's own 500 limit suppresses FEC here.
            if (missing > RestartGapPackets)
            {
                FlushHeld("stream restart", tap);
                DecodeAndEmit(held, tap);
                return;
            }

            // A duplicate of an already held packet is not added again but still counts toward the
            // capacity check.
            if (!_held.ContainsKey(seq))
            {
                // The timer starts only with the first held packet, so the timeout runs from the
                // oldest hold.
                if (_held.Count == 0)
                    _firstHeldTick = Environment.TickCount64;
                _held.Add(seq, held);
                _logger.LogDebug("[COMBINED_DECODE] Holding packet {Packet} (waiting for {Expected}, held={Held})",
                    wirePacketNum, expected, _held.Count);
            }

            if (_held.Count >= MaxHeldPackets)
            {
                // Flushing decodes held packets in order, and the first one gets an FEC frame for
                // the gap before it.
                FlushHeld("holdback full", tap);
            }
            return;
        }

        // gap <= 0: duplicate, late reorder, or wire-number wrap
        long back = expected - seq;
        if (back > RestartGapPackets)
        {
            FlushHeld("stream restart", tap);
            DecodeAndEmit(held, tap);
            return;
        }

        _latePacketsDropped++;
        _diagnostics?.RecordLatePacketDropped();
        _logger.LogDebug("[COMBINED_DECODE] Dropping late packet {Packet} (expected {Expected}, total late: {Late})",
            wirePacketNum, expected, _latePacketsDropped);
    }

    private void DrainHeldInOrder(PcmTap? tap)
    {
        // Decoding advances _lastSeq, so each pass tests the next consecutive key and the loop
        // stops at the first gap.
        while (_held.Count > 0 && _held.Keys[0] == _lastSeq + 1)
        {
            var next = _held.Values[0];
            _held.RemoveAt(0);
            DecodeAndEmit(next, tap);
        }

        // Packets still held get a fresh 30 ms window from now.
        if (_held.Count > 0)
            _firstHeldTick = Environment.TickCount64;
    }

    private void FlushHeld(string reason, PcmTap? tap)
    {
        if (_held.Count == 0)
            return;

        _logger.LogInformation("[COMBINED_DECODE] Flushing {Count} held packet(s) ({Reason})",
            _held.Count, reason);
        // Gaps between flushed packets each produce one FEC frame inside DecodeAndEmit.
        while (_held.Count > 0)
        {
            var next = _held.Values[0];
            _held.RemoveAt(0);
            DecodeAndEmit(next, tap);
        }
    }

    private void DecodeAndEmit(HeldPacket packet, PcmTap? tap)
    {
        // Only conceal when the immediately previous packet is actually missing.
        bool recentActivity = (packet.ReceivedTime - _lastPacketTime).TotalMilliseconds < 1000;
        long gap = _lastSeq == long.MinValue ? 0 : packet.Seq - _lastSeq;

        // Sequences up to 100 never trigger FEC, and neither do gaps over 500.
        if (packet.Seq > 100 && _lastSeq != long.MinValue && gap > 1
            && gap - 1 <= RestartGapPackets
            && recentActivity)
        {
            int missingCount = (int)(gap - 1);
            // Counts every missing frame, though only one is concealed. Example: 2 missing at 480
            // samples gives 2 * 480 * 8 = 7680 bytes.
            int bytesMissed = missingCount * _lastFrameCount * FrameSizeBytes;

            if (missingCount > 1)
            {
                _logger.LogWarning("[FEC_MULTI_MISS] Lost {Count} packets, {BytesMissed} bytes",
                    missingCount, bytesMissed);
            }
            else
            {
                _logger.LogInformation("[FEC_ACTIVATED] Single packet lost, concealing via FEC ({BytesMissed} bytes)",
                    bytesMissed);
            }

            // 3840 floats hold 1920 stereo samples, which is 40 ms at 48 kHz.
            var concealed = new float[3840];
            // Opus FEC rebuilds only the frame just before this packet from its embedded
            // redundancy, so one concealed frame is emitted whatever the number missing. It is
            // asked for at the lost frame's size: a larger request is filled with concealment
            // first and the recovered frame last.
            _opusDecoder.Decode(packet.Payload, 0, packet.Payload.Length,
                concealed, 0, _lastFrameCount, decode_fec: true);

            EmitFrame(concealed, _lastFrameCount, bytesMissed, usedFec: true, packet, tap);
        }

        var pcm = new float[3840];
        // The Opus decoder returns samples per channel decoded, capped at 1920.
        int frameCount = _opusDecoder.Decode(packet.Payload, 0, packet.Payload.Length,
            pcm, 0, pcm.Length / NumChannels, decode_fec: false);

        // State updates only after the normal decode, so the FEC step above used the previous
        // frame size.
        _lastSeq = packet.Seq;
        _lastPacketTime = packet.ReceivedTime;
        _lastFrameCount = frameCount;

        EmitFrame(pcm, frameCount, 0, usedFec: false, packet, tap);
    }

    private void EmitFrame(float[] pcm, int frameCount, int bytesMissed, bool usedFec,
        in HeldPacket packet, PcmTap? tap)
    {
        // Only the decoded part is copied: frameCount interleaved float pairs, 8 bytes each.
        var pcmBytes = new byte[frameCount * FrameSizeBytes];
        Buffer.BlockCopy(pcm, 0, pcmBytes, 0, pcmBytes.Length);

        var outFrame = new AudioFrame(
            PcmData: pcmBytes,
            FrameCount: frameCount,
            BytesMissed: bytesMissed,
            UsedFec: usedFec,
            RemoteEndPoint: packet.RemoteEndPoint,
            LastMilliMod: packet.LastMilliMod,
            ReceivedTick: packet.ReceivedTick,
            IsUsb: packet.IsUsb);

        tap?.Write(outFrame.PcmData);
        // When the channel is full, older frames are discarded rather than blocking decode; the
        // reported count is recorded and logged.
        int dropped = _output.WriteDroppingOldest(outFrame);
        if (dropped > 0)
        {
            _diagnostics?.RecordDecodedChannelDrop(dropped);
            _logger.LogWarning("[COMBINED_DECODE] Decoded frame channel full - dropped {Count} oldest frame(s)", dropped);
        }
    }

    public void Dispose()
    {
        // OpusDecoder doesn't implement IDisposable in Concentus
    }
}
