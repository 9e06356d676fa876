/*
 * Feeds numbered Opus packets from the phone simulator through CombinedDecodeBlock and compares
 * the frames it puts out with a reference decoder. Out-of-order packets are put back in sequence,
 * and gaps are concealed from the next packet's in-band FEC except at a stream's start. Late and
 * duplicate packets are dropped, and big jumps or the shutdown packet open a new stream.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Concentus.Enums;
using Concentus.Structs;
using Jaldaren.Client.Network.Pipeline;
using Jaldaren.Phone;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Pipeline;

public sealed class CombinedDecodeBlockTests
{
    /// <summary>
    /// Encoded once from 0.2 s of tone and shared by every test; packets pick their frames by
    /// index.
    /// </summary>
    private static readonly IReadOnlyList<byte[]> Opus =
        new PhoneSimulator(IPAddress.Loopback).EncodeFrames(PhoneSimulator.Tone(440, 0.2));

    private readonly Channel<RawPacket> _input = Channel.CreateUnbounded<RawPacket>();
    private readonly PipelineDiagnostics _diagnostics = new();

    private List<AudioFrame> Decode(params (int Number, int Frame)[] packets) => Decode(Opus, packets);

    /// <summary>Queues (packet number, Opus frame index) pairs, then runs the block to the end of the stream.</summary>
    private List<AudioFrame> Decode(IReadOnlyList<byte[]> opus, params (int Number, int Frame)[] packets)
    {
        foreach (var (number, frame) in packets)
            _input.Writer.TryWrite(new RawPacket(PhoneSimulator.BuildAudioPacket(number, opus[frame]),
                new IPEndPoint(IPAddress.Loopback, 40000), DateTime.UtcNow, Environment.TickCount64));
        // Completing the writer ends the block's run, so each instance decodes one batch and a
        // second batch needs a new instance.
        _input.Writer.Complete();

        var output = Channel.CreateUnbounded<AudioFrame>();
        new CombinedDecodeBlock(_input.Reader, output, NullLogger<CombinedDecodeBlock>.Instance, _diagnostics)
            .Run(CancellationToken.None);
        // Collected until the output channel completes.
        return output.Reader.ReadAllAsync().ToBlockingEnumerable().ToList();
    }

    /// <summary>
    /// The reference is one decoder fed the frames in order, so its state follows the block's;
    /// float samples are copied out as raw bytes, 8 per stereo frame.
    /// </summary>
    private static byte[] DecodedInOrder(params int[] frames)
    {
        var decoder = new OpusDecoder(48000, 2);
        var pcm = new List<byte>();
        foreach (var frame in frames)
        {
            var samples = new float[3840];
            int count = decoder.Decode(Opus[frame], 0, Opus[frame].Length, samples, 0, 1920, false);
            var bytes = new byte[count * 8];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            pcm.AddRange(bytes);
        }
        return [.. pcm];
    }

    [Fact]
    public void PacketsArrivingOutOfOrderAreDecodedInSequence()
    {
        // Packet 102 comes last yet lands second, and needs no FEC.
        var frames = Decode((101, 0), (103, 2), (104, 3), (102, 1));

        Assert.Equal(4, frames.Count);
        Assert.DoesNotContain(frames, f => f.UsedFec);
        Assert.Equal(DecodedInOrder(0, 1, 2, 3), frames.SelectMany(f => f.PcmData).ToArray());
    }

    [Fact]
    public void AMissingPacketIsConcealedFromTheNextOnesFecExceptAtStreamStart()
    {
        var frames = Decode((101, 0), (103, 2), (106, 5));

        // 101, FEC for 102, 103, one FEC frame for 104-105, 106
        Assert.Equal([false, true, false, true, false], frames.Select(f => f.UsedFec));
        // Each 960-frame gap counts 7680 bytes (960 × 2 channels × 4); the 104–105 gap misses two
        // frames' worth but yields one frame.
        Assert.Equal([0, 960 * 8, 0, 2 * 960 * 8, 0], frames.Select(f => f.BytesMissed));
        Assert.All(frames, f => Assert.Equal(960, f.FrameCount));

        // Packets numbered up to 100 open a stream: a gap there is not concealed.
        var opening = new CombinedDecodeBlockTests().Decode((5, 0), (7, 2));
        Assert.Equal(2, opening.Count);
        Assert.DoesNotContain(opening, f => f.UsedFec);
    }

    [Fact]
    public void TheConcealedFrameIsTheOneOpusRecoversFromTheNextPacketsFec()
    {
        // 10 ms voice frames: SILK carries the previous frame again as in-band FEC.
        var encoder = new OpusEncoder(48000, 2, OpusApplication.OPUS_APPLICATION_VOIP)
            { Bitrate = 24000, UseInbandFEC = true, PacketLossPercent = 20, ForceMode = OpusMode.MODE_SILK_ONLY };
        var output = new byte[1275];
        var opus = PhoneSimulator.Tone(440, 0.05).Chunk(960)
            .Select(pcm => output[..encoder.Encode(pcm, 480, output, output.Length)]).ToList();

        // Packet 103 is missing, so its audio must come from the FEC in 104.
        var frames = Decode(opus, (101, 0), (102, 1), (104, 3));

        var decoder = new OpusDecoder(48000, 2);
        var recovered = new float[960];
        decoder.Decode(opus[0], 0, opus[0].Length, recovered, 0, 480, false);
        decoder.Decode(opus[1], 0, opus[1].Length, recovered, 0, 480, false);
        // Decoding opus[3] with the FEC flag, after 0 and 1, gives the frame for 103, which is
        // matched against the block's third frame.
        decoder.Decode(opus[3], 0, opus[3].Length, recovered, 0, 480, true);
        Assert.True(frames[2].UsedFec);
        Assert.Equal(MemoryMarshal.AsBytes(recovered.AsSpan()).ToArray(), frames[2].PcmData);
    }

    [Fact]
    public void LateAndDuplicatePacketsAreDropped()
    {
        var frames = Decode((101, 0), (102, 1), (103, 2), (102, 1), (101, 0));

        Assert.Equal(DecodedInOrder(0, 1, 2), frames.SelectMany(f => f.PcmData).ToArray());
        // The replayed 102 and 101 trail 103 and both count as late.
        Assert.Equal(2, _diagnostics.LatePacketsDropped);
    }

    [Fact]
    public void LargeJumpsAndTheShutdownPacketStartANewStream()
    {
        // +899 and -800 are restarts, not loss or lateness; after the shutdown packet (-1) a lower
        // number is the first of a new stream too.
        var frames = Decode((101, 0), (1000, 1), (200, 2), (201, 3), (-1, 4), (150, 4), (151, 5));

        // Seven packets give six frames, none concealed and none counted late.
        Assert.Equal(6, frames.Count);
        Assert.DoesNotContain(frames, f => f.UsedFec);
        Assert.Equal(0, _diagnostics.LatePacketsDropped);
    }
}
