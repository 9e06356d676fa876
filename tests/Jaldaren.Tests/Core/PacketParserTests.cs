/*
 * Builds little-endian datagrams with BinaryWriter and checks four packet parsers. Each helper
 * writes one valid layout whose fields can be overridden, so each rejection test changes one field
 * and expects null. The length argument lets a test present a shorter datagram than the buffer
 * holds.
 */
using System.Text;
using Jaldaren.Core.Models;

namespace Jaldaren.Tests.Core;

public sealed class PacketParserTests
{
    private static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream)) write(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// The layout is an int sentinel, a schema byte, a uint request id, a mask byte,
    /// enabled/model/preset bytes, an int token length and the UTF-8 token: 17 bytes plus the
    /// token. extra makes the declared length disagree with the bytes written.
    /// </summary>
    private static byte[] Nc(int sentinel = 1, byte schema = 1, uint id = 5, byte mask = 7, byte enabled = 1,
        byte model = 0, byte preset = 2, string token = "tok", int extra = 0) => Bytes(w =>
    {
        w.Write(sentinel); w.Write(schema); w.Write(id); w.Write(mask);
        w.Write(enabled); w.Write(model); w.Write(preset);
        w.Write(Encoding.UTF8.GetByteCount(token) + extra); w.Write(Encoding.UTF8.GetBytes(token));
    });

    /// <summary>
    /// The layout is an int sentinel, schema byte 1, a uint id, a mask byte, a percent byte, an int
    /// token length and an ASCII token: 18 bytes with "tok".
    /// </summary>
    private static byte[] Volume(int sentinel = 2, uint id = 9, byte mask = 1, byte percent = 75, string token = "tok") => Bytes(w =>
    {
        w.Write(sentinel); w.Write((byte)1); w.Write(id); w.Write(mask); w.Write(percent);
        w.Write(token.Length); w.Write(Encoding.ASCII.GetBytes(token));
    });

    private static NcControlPacket? ParseNc(byte[] b) => NcControlPacket.TryParse(b, b.Length);
    private static InputVolumeControlPacket? ParseVolume(byte[] b) => InputVolumeControlPacket.TryParse(b, b.Length);

    [Fact]
    public void NcControlPacketReadsTheMaskedFields()
    {
        var all = ParseNc(Nc())!;
        // PayloadBits packs preset, model, enabled and mask from the high byte to the low one: 2,
        // 0, 1 and 7 give 0x02000107.
        Assert.Equal((5u, true, (byte)0, (byte)2, "tok", 0x02000107u),
            (all.RequestId, all.Enabled, all.Model, all.Preset, all.PairingToken, all.PayloadBits));

        // Bytes outside the mask are not range-checked, but still travel in PayloadBits.
        var presetOnly = ParseNc(Nc(mask: 4, enabled: 9, preset: 3))!;
        // Mask 4 reads only the preset, yet enabled 9 and model 0 still appear in the bits:
        // 0x03000904.
        Assert.Equal((null, null, (byte)3, 0x03000904u), (presetOnly.Enabled, presetOnly.Model, presetOnly.Preset, presetOnly.PayloadBits));
    }

    [Fact]
    public void NcControlPacketRejectsMalformedDatagrams()
    {
        // Rejected: a wrong sentinel or schema, request id 0, mask 0 or mask bits beyond 0x07, an
        // out-of-range field, a length that disagrees with the bytes, an empty token, or a 41-byte
        // token. A zeroed 129-byte buffer is rejected too.
        Assert.Null(ParseNc(Nc(sentinel: 2)));
        Assert.Null(ParseNc(Nc(schema: 2)));
        Assert.Null(ParseNc(Nc(id: 0)));
        Assert.Null(ParseNc(Nc(mask: 0)));
        Assert.Null(ParseNc(Nc(mask: 0x0F)));
        Assert.Null(ParseNc(Nc(enabled: 2)));
        Assert.Null(ParseNc(Nc(model: 2)));
        Assert.Null(ParseNc(Nc(preset: 4)));
        Assert.Null(ParseNc(Nc(extra: 1)));
        Assert.Null(ParseNc(Nc(token: new string('t', 41))));
        Assert.Null(ParseNc(Nc(token: "")));
        Assert.Null(NcControlPacket.TryParse(new byte[129], 129));
    }

    [Fact]
    public void InputVolumeControlPacketReadsTheVolumeAndRejectsMalformedDatagrams()
    {
        var set = ParseVolume(Volume())!;
        // PayloadBits holds the percent above the mask: 75 is 0x4B, so 0x4B01. With mask 0 the
        // percent is not read.
        Assert.Equal((9u, (byte?)75, "tok", 0x4B01u), (set.RequestId, set.VolumePercent, set.PairingToken, set.PayloadBits));
        Assert.Null(ParseVolume(Volume(mask: 0))!.VolumePercent);

        Assert.Null(ParseVolume(Volume(sentinel: 1)));
        Assert.Null(ParseVolume(Volume(id: 0)));
        Assert.Null(ParseVolume(Volume(mask: 2)));
        Assert.Null(ParseVolume(Volume(percent: 101)));
        // A length of 16 cuts into the token of the 18-byte datagram, so parsing fails.
        Assert.Null(InputVolumeControlPacket.TryParse(Volume(), 16));
    }

    [Fact]
    public void ControlPacketReadsVersionsAndTheOptionalHash()
    {
        var hash = new string('a', 32) + "\0";
        // Four ints (type −1, then 1, 4 and 2) fill 16 bytes. They are followed by 33 bytes of
        // hash text ending in a NUL, and one more zero byte.
        var extended = Bytes(w => { w.Write(-1); w.Write(1); w.Write(4); w.Write(2); w.Write(Encoding.ASCII.GetBytes(hash)); w.Write((byte)0); });

        // At 16 bytes the packet is read without a hash, giving an empty TargetHash. At 49 bytes
        // the 33 hash bytes, NUL included, become TargetHash. 15 bytes is too short.
        var legacy = ControlPacket.FromBytes(extended, 16)!;
        Assert.Equal((ControlPacketType.VersionInfo, 1, 4, 2, ""),
            (legacy.Type, legacy.TargetKernelVersion, legacy.TargetProtocolVersion, legacy.TargetMinorVersion, legacy.TargetHash));
        Assert.Equal(hash, ControlPacket.FromBytes(extended, 49)!.TargetHash);
        Assert.Null(ControlPacket.FromBytes(extended, 15));
        // Type 2 in an otherwise complete 16-byte datagram is not accepted.
        Assert.Null(ControlPacket.FromBytes(Bytes(w => { w.Write(2); w.Write(new byte[12]); }), 16));
    }

    [Fact]
    public void AudioPacketReadsHeaderAndPayload()
    {
        // The 8-byte header is a ushort, a ushort and an int, and everything after it up to the
        // given length is audio. Length 8 gives empty audio and length 7 throws ArgumentException.
        var sent = Bytes(w => { w.Write((ushort)999); w.Write((ushort)1); w.Write(123456); w.Write(new byte[] { 1, 2, 3 }); });
        var packet = AudioPacket.FromBytes(sent, sent.Length);
        Assert.Equal(((ushort)999, (ushort)1, 123456), (packet.Header.LastMilliMod, packet.Header.PerformanceMode, packet.Header.PacketNumber));
        Assert.Equal(new byte[] { 1, 2, 3 }, packet.AudioData);
        Assert.Empty(AudioPacket.FromBytes(sent, 8).AudioData);
        Assert.Throws<ArgumentException>(() => AudioPacket.FromBytes(sent, 7));
    }
}
