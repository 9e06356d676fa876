/*
 * Checks the feedback datagram BroadcastService sends by receiving it on a loopback UdpClient and
 * decoding it field by field with Decode. It also checks the 500 ms rate limit. PhoneState
 * supplies fixed NC and volume status, so every decoded value is known in advance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.Core.Utils;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaldaren.Tests.Core;

public sealed class BroadcastServiceTests
{
    private sealed class PhoneState : INcStatusProvider, IVolumeStatusProvider
    {
        /// <summary>
        /// Read back as request id 42, NC enabled, model 1, preset 3.
        /// </summary>
        public NcStatus Current => new(42, true, 1, 3);
        /// <summary>
        /// Only the token the tests send gets a tail: echoed id 77 at 64 %.
        /// </summary>
        public (uint EchoRequestId, byte CurrentPercent)? TailFor(string pairingToken) => pairingToken == "pair-token" ? (77u, 64) : null;
        /// <summary>
        /// With this provider the first test expects protocol version 4; the second test, which
        /// sets no providers, expects 3.
        /// </summary>
        public bool EndpointCannotBoost => true;
    }

    /// <summary>Reads a feedback packet as the phone does: salt, XOR, then the fields in order.</summary>
    private static BroadcastPacket Decode(byte[] bytes)
    {
        var salt = Encoding.ASCII.GetString(bytes, 0, 2);
        PacketEncryption.XorBroadcastBuffer(bytes, bytes.Length, salt);
        var r = new BinaryReader(new MemoryStream(bytes) { Position = 2 });
        // Strings are an Int32 byte count, little-endian as BinaryReader reads it, followed by
        // that many UTF-8 bytes.
        string Text() => Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        var packet = new BroadcastPacket { XorSalt = salt, Validator = r.ReadInt32(), DestinationIp = Text() };
        r.BaseStream.Position = 25;
        (packet.Username, packet.Os) = (Text(), Text());
        (packet.KernelVersion, packet.ProtocolVersion, packet.MinorVersion) = (r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        packet.IsConnected = r.ReadByte() == 1;
        // Epoch and lost count are present only in connected packets.
        if (packet.IsConnected) (packet.Epoch, packet.PacketsLost) = (r.ReadUInt16(), r.ReadInt32());
        packet.PairingToken = Text();
        packet.RequestIdEcho = r.ReadUInt32();
        (packet.NcEnabled, packet.NcModel, packet.NcPreset) = (r.ReadByte() == 1, r.ReadByte(), r.ReadByte());
        // The volume tail is optional and is read only when bytes remain.
        if (r.BaseStream.Position < bytes.Length) packet.VolumeTail = (r.ReadUInt32(), r.ReadByte());
        // Any byte left unread fails the test, so an added or lengthened field shows up here.
        Assert.Equal(bytes.Length, r.BaseStream.Position);
        return packet;
    }

    [Fact]
    public async Task FeedbackToThePhoneDecodesIntoThePacketFields()
    {
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var endpoint = (IPEndPoint)phone.Client.LocalEndPoint!;
        await using var service = new BroadcastService(NullLogger<BroadcastService>.Instance);
        var state = new PhoneState();
        service.SetNcStatusProvider(state);
        service.SetVolumeStatusProvider(state);

        // Sends epoch 7 with 3 packets lost; true means the packet was sent.
        Assert.True(await service.BroadcastToAsync(endpoint, 7, 3, "pair-token"));
        var packet = Decode((await phone.ReceiveAsync()).Buffer);

        Assert.Matches("^[A-Za-z0-9]{2}$", packet.XorSalt);
        Assert.Equal((8395031, "127.0.0.1", Environment.UserName, OsVersionHelper.GetFriendlyOsVersion()),
            (packet.Validator, packet.DestinationIp, packet.Username, packet.Os));
        Assert.Equal((1, 4, 0), (packet.KernelVersion, packet.ProtocolVersion, packet.MinorVersion));
        Assert.Equal((true, (ushort)7, 3, "pair-token"), (packet.IsConnected, packet.Epoch, packet.PacketsLost, packet.PairingToken));
        Assert.Equal((42u, true, (byte)1, (byte)3), (packet.RequestIdEcho, packet.NcEnabled, packet.NcModel, packet.NcPreset));
        Assert.Equal((77u, (byte)64), packet.VolumeTail);
    }

    [Fact]
    public async Task FeedbackWithin500MsIsSkippedUnlessTheRateLimitIsBypassed()
    {
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var endpoint = (IPEndPoint)phone.Client.LocalEndPoint!;
        await using var service = new BroadcastService(NullLogger<BroadcastService>.Instance);

        Assert.True(await service.BroadcastToAsync(endpoint, 1, 0, "pair-token"));
        // This one comes within 500 ms of the first, so it is skipped and returns false; only the
        // first and the bypassed packet arrive.
        Assert.False(await service.BroadcastToAsync(endpoint, 2, 0, "pair-token"));
        Assert.True(await service.BroadcastToAsync(endpoint, 3, 0, null, bypassRateLimit: true));

        Assert.Equal((ushort)1, Decode((await phone.ReceiveAsync()).Buffer).Epoch);
        var bypassed = Decode((await phone.ReceiveAsync()).Buffer);
        // A null token decodes as an empty string, and with no providers set the packet has no
        // tail and protocol version 3.
        Assert.Equal(((ushort)3, "", 3, null), (bypassed.Epoch, bypassed.PairingToken, bypassed.ProtocolVersion, bypassed.VolumeTail));
    }
}
