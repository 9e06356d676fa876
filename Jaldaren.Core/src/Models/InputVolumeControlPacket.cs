/*
 * Parses an input-volume datagram into an immutable packet and returns null at the first failed
 * check: size, sentinel 2, schema 1, a nonzero request id, mask bits, volume range, then a token
 * length that must reach exactly to the end.
 */
using System.Text;

namespace Jaldaren.Core.Models;

/// <summary>
/// Input-volume control datagram sent by the phone, identified by
/// sentinel value 2 (noise cancellation controls use 1).
/// </summary>
public sealed class InputVolumeControlPacket
{
    public uint RequestId { get; private init; }
    public byte? VolumePercent { get; private init; }
    public uint PayloadBits { get; private init; }
    public string PairingToken { get; private init; } = string.Empty;

    public const int MaxDatagramBytes = NcControlPacket.MaxDatagramBytes;
    public const byte SchemaVersion = 1;
    public const byte MaskVolume = 0x01;
    /// <summary>
    /// Sentinel, schema, request id, mask, volume, token length and one token byte make 16 bytes;
    /// tokens of 1 to 40 bytes give datagrams of 16 to 55 bytes.
    /// </summary>
    private const int MinLength = 4 + 1 + 4 + 1 + 1 + 4 + 1;

    public static InputVolumeControlPacket? TryParse(byte[] buffer, int length)
    {
        if (length < MinLength || length > MaxDatagramBytes)
        {
            return null;
        }

        int sentinel = BitConverter.ToInt32(buffer, 0);
        if (sentinel != 2)
        {
            return null;
        }

        var schema = buffer[4];
        if (schema != SchemaVersion)
        {
            return null;
        }

        uint requestId = BitConverter.ToUInt32(buffer, 5);
        if (requestId == 0)
        {
            return null;
        }

        byte mask = buffer[9];
        // Any bit besides the volume bit rejects the packet, but a mask of zero passes and yields
        // a null VolumePercent.
        if ((mask & ~MaskVolume) != 0)
        {
            return null;
        }

        byte volumePercent = buffer[10];
        if ((mask & MaskVolume) != 0 && volumePercent > 100)
        {
            return null;
        }

        int tokenLength = BitConverter.ToInt32(buffer, 11);
        if (tokenLength < 1 || tokenLength > 40)
        {
            return null;
        }
        if (15 + tokenLength != length)
        {
            return null;
        }

        // PayloadBits keeps the raw volume byte even when the mask bit is clear; mask 1 with
        // volume 75 gives 0x4B01.
        return new InputVolumeControlPacket
        {
            RequestId = requestId,
            VolumePercent = (mask & MaskVolume) != 0 ? volumePercent : null,
            PairingToken = Encoding.UTF8.GetString(buffer, 15, tokenLength),
            PayloadBits = mask | ((uint)volumePercent << 8),
        };
    }
}
