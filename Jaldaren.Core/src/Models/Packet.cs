using System.Runtime.InteropServices;
using System.Text;

namespace Jaldaren.Core.Models;

/// <summary>
/// Broadcast packet sent from desktop to Android.
/// </summary>
public class BroadcastPacket
{
    private const int MaxPairingTokenBytes = 40;
    private const int MaxUsernameBytes = 64;
    private const int MaxOsBytes = 32;

    public string XorSalt { get; set; } = string.Empty;
    public int Validator { get; set; } = 8395031;
    public string DestinationIp { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Os { get; set; } = string.Empty;
    public int KernelVersion { get; set; } = 1;
    public int ProtocolVersion { get; set; } = 4;
    public int MinorVersion { get; set; }

    /// <summary>
    /// Connection state flag. When true the heartbeat epoch, the packet
    /// loss count and the pairing token are written to the packet.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// Heartbeat epoch; written only while connected.
    /// </summary>
    public ushort Epoch { get; set; }

    /// <summary>
    /// Data packets lost since stream start; written only while connected.
    /// </summary>
    public int PacketsLost { get; set; }

    /// <summary>
    /// Pairing token; written only while connected, otherwise an empty
    /// string is written.
    /// </summary>
    public string? PairingToken { get; set; }

    /// <summary>
    /// Request id echoed back to the phone.
    /// </summary>
    public uint RequestIdEcho { get; set; }

    /// <summary>
    /// Noise cancellation enabled flag.
    /// </summary>
    public bool NcEnabled { get; set; }

    /// <summary>
    /// Noise cancellation model.
    /// </summary>
    public byte NcModel { get; set; }

    /// <summary>
    /// Noise cancellation preset.
    /// </summary>
    public byte NcPreset { get; set; }

    /// <summary>
    /// Optional input-volume tail (request id followed by volume percent),
    /// appended after the noise cancellation fields when present.
    /// </summary>
    public (uint requestId, byte volumePercent)? VolumeTail { get; set; }

    public byte[] ToBytes()
    {
        // The buffer is fixed at 998 bytes. The largest output is about 204 bytes: capped
        // username, OS and token, the connected fields and the volume tail. This assumes the IP
        // fits its reserved block.
        var buffer = new byte[998];
        int offset = 0;

        // byte[0..2] - XOR salt
        var saltBytes = Encoding.ASCII.GetBytes(XorSalt[..Math.Min(2, XorSalt.Length)]);
        // A salt shorter than two characters leaves zero bytes, but the offset still advances by
        // 2, so later fields keep their positions.
        Array.Copy(saltBytes, 0, buffer, offset, saltBytes.Length);
        offset += 2;

        // byte[2..6] - validator
        Array.Copy(BitConverter.GetBytes(Validator), 0, buffer, offset, 4);
        offset += 4;

        // byte[6..25] - destination IP block, filled in by SetDestinationIp
        offset += 19;

        // UTF-8 strings (length-prefixed). Username and OS are bounded so
        // the packet stays within the fixed 998-byte buffer.
        WriteString(buffer, ref offset, TruncateUtf8(Username, MaxUsernameBytes));
        WriteString(buffer, ref offset, TruncateUtf8(Os, MaxOsBytes));

        // kernel version
        Array.Copy(BitConverter.GetBytes(KernelVersion), 0, buffer, offset, 4);
        offset += 4;

        // protocol version
        Array.Copy(BitConverter.GetBytes(ProtocolVersion), 0, buffer, offset, 4);
        offset += 4;

        // minor version
        Array.Copy(BitConverter.GetBytes(MinorVersion), 0, buffer, offset, 4);
        offset += 4;

        // connection flag
        buffer[offset] = (byte)(IsConnected ? 1 : 0);
        offset++;

        // Heartbeat epoch (u16) and packets lost (u32) only while connected
        if (IsConnected)
        {
            // The epoch and loss count appear only when the flag byte is 1, so a reader must check
            // the flag to locate every later field.
            Array.Copy(BitConverter.GetBytes(Epoch), 0, buffer, offset, 2);
            offset += 2;
            Array.Copy(BitConverter.GetBytes(PacketsLost), 0, buffer, offset, 4);
            offset += 4;
        }

        // Pairing token (length-prefixed), empty unless connected
        var pairingToken = IsConnected && !string.IsNullOrEmpty(PairingToken)
            ? TruncateUtf8(PairingToken, MaxPairingTokenBytes)
            : string.Empty;
        // The token's length prefix is always written, so a disconnected packet carries a zero
        // length here rather than omitting the field.
        WriteString(buffer, ref offset, pairingToken);

        // Request id echo
        Array.Copy(BitConverter.GetBytes(RequestIdEcho), 0, buffer, offset, 4);
        offset += 4;

        // Noise cancellation fields
        buffer[offset++] = (byte)(NcEnabled ? 1 : 0);
        buffer[offset++] = NcModel;
        buffer[offset++] = NcPreset;

        // Optional input-volume tail
        if (VolumeTail is { } volumeTail)
        {
            // When present, the tail adds 5 bytes: a 4-byte request id and 1 volume byte.
            Array.Copy(BitConverter.GetBytes(volumeTail.requestId), 0, buffer, offset, 4);
            offset += 4;
            buffer[offset++] = volumeTail.volumePercent;
        }

        SetDestinationIp(buffer, DestinationIp);

        // Return only the used portion
        byte[] fullPacket = new byte[offset];
        // Only the written bytes are returned, so the packet length varies with the strings and
        // optional fields.
        Array.Copy(buffer, fullPacket, offset);
        return fullPacket;
    }

    private void WriteString(byte[] buffer, ref int offset, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Strings are prefixed with a 4-byte length in BitConverter's machine byte order. An empty
        // string writes only the four zero bytes.
        Array.Copy(BitConverter.GetBytes((uint)bytes.Length), 0, buffer, offset, 4);
        offset += 4;
        Array.Copy(bytes, 0, buffer, offset, bytes.Length);
        offset += bytes.Length;
    }

    /// <summary>
    /// Truncates <paramref name="value"/> to at most <paramref name="maxBytes"/> UTF-8 bytes.
    /// Returns the original string unchanged when it already fits.
    /// </summary>
    private static string TruncateUtf8(string? value, int maxBytes)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetByteCount(value);
        if (bytes <= maxBytes)
        {
            return value;
        }

        var end = value.Length;
        // Characters are dropped from the end one at a time until the UTF-8 size fits the cap.
        while (end > 0 && Encoding.UTF8.GetByteCount(value[..end]) > maxBytes)
        {
            end--;
        }

        // This keeps a surrogate pair from being split, so no lone high surrogate remains at the
        // end.
        if (end > 0 && char.IsHighSurrogate(value[end - 1]))
        {
            end--;
        }

        return value[..end];
    }

    private void SetDestinationIp(byte[] buffer, string ip)
    {
        var ipBytes = Encoding.ASCII.GetBytes(ip);

        // Length prefix at bytes 6 to 9
        Array.Copy(BitConverter.GetBytes((uint)ipBytes.Length), 0, buffer, 6, 4);

        // ASCII IP address starting at byte 10
        Array.Copy(ipBytes, 0, buffer, 10, ipBytes.Length);
    }
}

/// <summary>
/// Audio data packet received from Android.
/// </summary>
public class AudioPacket
{
    public AudioPacketHeader Header { get; set; }
    /// <summary>
    /// Audio payload following the 8-byte header.
    /// </summary>
    public byte[] AudioData { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// True when this packet is a forward error correction packet rather
    /// than a primary packet.
    /// </summary>
    public bool IsFec { get; set; }

    public static AudioPacket FromBytes(byte[] buffer, int length)
    {
        // The header is 8 bytes: two u16 fields followed by an i32 packet number.
        if (length < Marshal.SizeOf<AudioPacketHeader>())
        {
            throw new ArgumentException("Buffer too small for audio packet header");
        }

        var packet = new AudioPacket();

        // Parse header fields
        int offset = 0;

        var header = new AudioPacketHeader
        {
            LastMilliMod = BitConverter.ToUInt16(buffer, offset),
            PerformanceMode = BitConverter.ToUInt16(buffer, offset + 2),
            PacketNumber = BitConverter.ToInt32(buffer, offset + 4)
        };
        packet.Header = header;
        offset += 8;

        // Copy audio data
        int audioDataLength = length - offset;
        // A header-only packet leaves AudioData as an empty array, never null.
        if (audioDataLength > 0)
        {
            packet.AudioData = new byte[audioDataLength];
            Array.Copy(buffer, offset, packet.AudioData, 0, audioDataLength);
        }

        return packet;
    }
}
