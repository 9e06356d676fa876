// Stand-in for the Android phone (the Jaldaren mobile app): it plays the phone's side of the
// protocol with the project's own packet types. Audio goes out as 20 ms Opus frames in
// AudioPackets (8-byte header + Opus, XorRecordingPacket) to <host>:37719; beacons and feedback
// arrive on 37718 (BroadcastPacket layout, XorBroadcastBuffer); noise-cancellation and
// input-volume requests go to 37720 (NcControlPacket / InputVolumeControlPacket layouts) with the
// pairing token learnt from feedback.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Concentus.Enums;
using Concentus.Structs;
using Jaldaren.Core.Models;
using Jaldaren.Core.Utils;

namespace Jaldaren.Phone;

/// <summary>A beacon or feedback packet from the desktop, as the phone decodes it.</summary>
public sealed record DesktopPacket(
    IPEndPoint From,
    int Validator,
    string DestinationIp,
    string Username,
    string Os,
    int KernelVersion,
    int ProtocolVersion,
    int MinorVersion,
    bool IsConnected,
    ushort Epoch,
    int PacketsLost,
    string PairingToken,
    uint RequestIdEcho,
    bool NcEnabled,
    byte NcModel,
    byte NcPreset,
    (uint RequestId, byte VolumePercent)? VolumeTail);

public sealed class PhoneSimulator : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    /// <summary>20 ms at 48 kHz, per channel.</summary>
    public const int FrameSamples = 960;

    private readonly IPEndPoint _audioEndpoint;
    private readonly IPEndPoint _controlEndpoint;
    private readonly int _listenPort;
    private readonly Socket _sendSocket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly ConcurrentQueue<DesktopPacket> _received = new();
    private readonly SemaphoreSlim _receivedSignal = new(0);
    private readonly OpusEncoder _encoder;
    private Socket? _listenSocket;
    private Task? _listenTask;
    private readonly CancellationTokenSource _cts = new();

    public PhoneSimulator(IPAddress host, int audioPort = 37719, int listenPort = 37718, int controlPort = 37720)
    {
        _audioEndpoint = new IPEndPoint(host, audioPort);
        _controlEndpoint = new IPEndPoint(host, controlPort);
        _listenPort = listenPort;
        _encoder = new OpusEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP)
        {
            Bitrate = 64000,
            UseInbandFEC = true,
            PacketLossPercent = 10,
        };
    }

    /// <summary>Packet number of the next audio packet sent.</summary>
    public int NextPacketNumber { get; set; } = 1;

    /// <summary>Every beacon and feedback packet decoded so far, oldest first.</summary>
    public IReadOnlyCollection<DesktopPacket> Received => _received;

    /// <summary>The pairing token from the latest connected feedback, or null.</summary>
    public string? PairingToken { get; private set; }

    /// <summary>Starts listening for beacons and feedback.</summary>
    public void Start()
    {
        _listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _listenSocket.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
        _listenTask = Task.Run(() => ListenAsync(_listenSocket, _cts.Token));
    }

    private async Task ListenAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            var packet = ParseDesktopPacket(buffer, result.ReceivedBytes, (IPEndPoint)result.RemoteEndPoint);
            if (packet == null)
                continue;
            if (packet.IsConnected && packet.PairingToken.Length > 0)
                PairingToken = packet.PairingToken;
            _received.Enqueue(packet);
            _receivedSignal.Release();
        }
    }

    /// <summary>Waits for a beacon or feedback packet (already received or arriving) that matches.</summary>
    public async Task<DesktopPacket?> WaitForPacketAsync(Func<DesktopPacket, bool> match, TimeSpan timeout)
    {
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            var found = _received.FirstOrDefault(match);
            if (found != null)
                return found;
            var left = timeout - deadline.Elapsed;
            if (left <= TimeSpan.Zero)
                return null;
            await _receivedSignal.WaitAsync(left);
        }
    }

    /// <summary>
    /// Undoes the XOR (the salt is the first two bytes) and reads the BroadcastPacket layout.
    /// Null when the packet is too short or its validator is wrong.
    /// </summary>
    public static DesktopPacket? ParseDesktopPacket(byte[] data, int length, IPEndPoint from)
    {
        try
        {
            var buf = data.AsSpan(0, length).ToArray();
            var salt = Encoding.ASCII.GetString(buf, 0, 2);
            PacketEncryption.XorBroadcastBuffer(buf, length, salt);

            int validator = BitConverter.ToInt32(buf, 2);
            if (validator != new BroadcastPacket().Validator)
                return null;
            int ipLength = BitConverter.ToInt32(buf, 6);
            var ip = Encoding.ASCII.GetString(buf, 10, ipLength);
            int offset = 25;
            var username = ReadString(buf, ref offset);
            var os = ReadString(buf, ref offset);
            int kernel = BitConverter.ToInt32(buf, offset);
            int protocol = BitConverter.ToInt32(buf, offset + 4);
            int minor = BitConverter.ToInt32(buf, offset + 8);
            offset += 12;
            bool connected = buf[offset++] == 1;
            ushort epoch = 0;
            int lost = 0;
            if (connected)
            {
                epoch = BitConverter.ToUInt16(buf, offset);
                lost = BitConverter.ToInt32(buf, offset + 2);
                offset += 6;
            }
            var token = ReadString(buf, ref offset);
            uint echo = BitConverter.ToUInt32(buf, offset);
            offset += 4;
            bool ncEnabled = buf[offset] == 1;
            byte ncModel = buf[offset + 1];
            byte ncPreset = buf[offset + 2];
            offset += 3;
            (uint, byte)? tail = length - offset >= 5
                ? (BitConverter.ToUInt32(buf, offset), buf[offset + 4])
                : null;

            return new DesktopPacket(from, validator, ip, username, os, kernel, protocol, minor, connected,
                epoch, lost, token, echo, ncEnabled, ncModel, ncPreset, tail);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string ReadString(byte[] buf, ref int offset)
    {
        int len = BitConverter.ToInt32(buf, offset);
        var s = Encoding.UTF8.GetString(buf, offset + 4, len);
        offset += 4 + len;
        return s;
    }

    /// <summary>A sine tone as interleaved 48 kHz stereo float PCM.</summary>
    public static float[] Tone(double frequencyHz, double seconds, float amplitude = 0.5f)
    {
        int frames = (int)(seconds * SampleRate);
        var pcm = new float[frames * Channels];
        for (int i = 0; i < frames; i++)
        {
            var v = (float)(amplitude * Math.Sin(2 * Math.PI * frequencyHz * i / SampleRate));
            pcm[2 * i] = v;
            pcm[2 * i + 1] = v;
        }
        return pcm;
    }

    /// <summary>
    /// Reads a 48 kHz PCM WAV file (16-bit integer or 32-bit float, mono or stereo) as
    /// interleaved stereo float PCM.
    /// </summary>
    public static float[] ReadWav(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            throw new InvalidDataException("Not a RIFF/WAVE file");

        int format = 0, channels = 0, rate = 0, bits = 0;
        int offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, offset, 4);
            int size = BitConverter.ToInt32(bytes, offset + 4);
            var body = bytes.AsSpan(offset + 8, Math.Min(size, bytes.Length - offset - 8));
            if (id == "fmt ")
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
            }
            else if (id == "data")
            {
                if (rate != SampleRate || channels is < 1 or > 2)
                    throw new InvalidDataException($"Need 48 kHz mono or stereo, got {rate} Hz x {channels}");
                float[] samples = (format, bits) switch
                {
                    (1, 16) => MemoryMarshal.Cast<byte, short>(body[..(body.Length / 2 * 2)]).ToArray()
                        .Select(s => s / 32768f).ToArray(),
                    (3, 32) => MemoryMarshal.Cast<byte, float>(body[..(body.Length / 4 * 4)]).ToArray(),
                    _ => throw new InvalidDataException($"Unsupported WAV format {format}/{bits}-bit"),
                };
                if (channels == 2)
                    return samples;
                var stereo = new float[samples.Length * 2];
                for (int i = 0; i < samples.Length; i++)
                    stereo[2 * i] = stereo[2 * i + 1] = samples[i];
                return stereo;
            }
            offset += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV file has no data chunk");
    }

    /// <summary>Encodes interleaved stereo PCM into 20 ms Opus frames; a short tail is zero-padded.</summary>
    public IReadOnlyList<byte[]> EncodeFrames(ReadOnlySpan<float> pcm)
    {
        var frames = new List<byte[]>();
        var frame = new float[FrameSamples * Channels];
        var output = new byte[1275];
        for (int pos = 0; pos < pcm.Length; pos += frame.Length)
        {
            var take = Math.Min(frame.Length, pcm.Length - pos);
            Array.Clear(frame);
            pcm.Slice(pos, take).CopyTo(frame);
            int len = _encoder.Encode(frame, FrameSamples, output, output.Length);
            frames.Add(output.AsSpan(0, len).ToArray());
        }
        return frames;
    }

    /// <summary>An AudioPacket on the wire: header + Opus payload, XORed with the recording key.</summary>
    public static byte[] BuildAudioPacket(int packetNumber, byte[] opus, ushort lastMilliMod = 0, ushort performanceMode = 0)
    {
        var header = new AudioPacketHeader
        {
            LastMilliMod = lastMilliMod,
            PerformanceMode = performanceMode,
            PacketNumber = packetNumber,
        };
        int headerSize = Marshal.SizeOf<AudioPacketHeader>();
        var packet = new byte[headerSize + opus.Length];
        MemoryMarshal.Write(packet, in header);
        opus.CopyTo(packet, headerSize);
        PacketEncryption.XorRecordingPacket(packet, packet.Length);
        return packet;
    }

    /// <summary>Sends one Opus frame as the next audio packet.</summary>
    public void SendAudio(byte[] opus)
    {
        var packet = BuildAudioPacket(NextPacketNumber++, opus, (ushort)Environment.TickCount64);
        _sendSocket.SendTo(packet, _audioEndpoint);
    }

    /// <summary>The shutdown packet (packet number -1) the phone sends when it stops streaming.</summary>
    public void SendShutdown()
        => _sendSocket.SendTo(BuildAudioPacket(-1, []), _audioEndpoint);

    /// <summary>Encodes the PCM and sends it one frame every 20 ms (as fast as possible when not paced).</summary>
    public async Task StreamAsync(float[] pcm, bool paced = true, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        var frames = EncodeFrames(pcm);
        for (int i = 0; i < frames.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            SendAudio(frames[i]);
            if (!paced)
                continue;
            var due = TimeSpan.FromMilliseconds(20 * (i + 1)) - clock.Elapsed;
            if (due > TimeSpan.Zero)
                await Task.Delay(due, ct);
        }
    }

    /// <summary>A noise-cancellation request (NcControlPacket layout); null fields are left out of the mask.</summary>
    public static byte[] BuildNcControl(uint requestId, string token, bool? enabled = null, byte? model = null, byte? preset = null)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(token);
        var buf = new byte[17 + tokenBytes.Length];
        BitConverter.GetBytes(1).CopyTo(buf, 0);
        buf[4] = NcControlPacket.SchemaVersion;
        BitConverter.GetBytes(requestId).CopyTo(buf, 5);
        buf[9] = (byte)((enabled.HasValue ? NcControlPacket.MaskEnabled : 0)
            | (model.HasValue ? NcControlPacket.MaskModel : 0)
            | (preset.HasValue ? NcControlPacket.MaskPreset : 0));
        buf[10] = (byte)(enabled == true ? 1 : 0);
        buf[11] = model ?? 0;
        buf[12] = preset ?? 0;
        BitConverter.GetBytes(tokenBytes.Length).CopyTo(buf, 13);
        tokenBytes.CopyTo(buf, 17);
        return buf;
    }

    /// <summary>An input-volume request (InputVolumeControlPacket layout); null volume clears the mask.</summary>
    public static byte[] BuildVolumeControl(uint requestId, string token, byte? volumePercent)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(token);
        var buf = new byte[15 + tokenBytes.Length];
        BitConverter.GetBytes(2).CopyTo(buf, 0);
        buf[4] = InputVolumeControlPacket.SchemaVersion;
        BitConverter.GetBytes(requestId).CopyTo(buf, 5);
        buf[9] = volumePercent.HasValue ? InputVolumeControlPacket.MaskVolume : (byte)0;
        buf[10] = volumePercent ?? 0;
        BitConverter.GetBytes(tokenBytes.Length).CopyTo(buf, 11);
        tokenBytes.CopyTo(buf, 15);
        return buf;
    }

    /// <summary>Sends a noise-cancellation request with the learnt pairing token.</summary>
    public void SendNcControl(uint requestId, bool? enabled = null, byte? model = null, byte? preset = null)
        => _sendSocket.SendTo(BuildNcControl(requestId, RequireToken(), enabled, model, preset), _controlEndpoint);

    /// <summary>Sends an input-volume request with the learnt pairing token.</summary>
    public void SendVolumeControl(uint requestId, byte? volumePercent)
        => _sendSocket.SendTo(BuildVolumeControl(requestId, RequireToken(), volumePercent), _controlEndpoint);

    private string RequireToken()
        => PairingToken ?? throw new InvalidOperationException("No pairing token learnt yet: no connected feedback received");

    public void Dispose()
    {
        _cts.Cancel();
        _listenSocket?.Dispose();
        try { _listenTask?.Wait(1000); } catch (AggregateException) { }
        _sendSocket.Dispose();
        _cts.Dispose();
    }
}
