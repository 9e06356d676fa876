using System.Text;

namespace Jaldaren.Core.Models;

/// <summary>
/// Noise cancellation control datagram sent by the phone, identified by
/// sentinel value 1.
/// </summary>
public sealed class NcControlPacket
{
    public uint RequestId { get; private init; }
    public bool? Enabled { get; private init; }
    public byte? Model { get; private init; }
    public byte? Preset { get; private init; }

    /// <summary>
    /// Field mask in the low byte, followed by the raw enabled, model and
    /// preset bytes in the next three bytes.
    /// </summary>
    public uint PayloadBits { get; private init; }

    public string PairingToken { get; private init; } = string.Empty;

    /// <summary>
    /// Hard ceiling on accepted datagram size.
    /// </summary>
    public const int MaxDatagramBytes = 128;

    /// <summary>
    /// Schema version accepted by the parser.
    /// </summary>
    public const byte SchemaVersion = 1;

    /// <summary>
    /// Payload-present bitmask values.
    /// </summary>
    public const byte MaskEnabled = 0x01;
    public const byte MaskModel = 0x02;
    public const byte MaskPreset = 0x04;

    /// <summary>
    /// The layout is sentinel 0-3, schema 4, request id 5-8, mask 9, enabled/model/preset 10-12,
    /// token length 13-16 and token from 17. The minimum is 18 bytes.
    /// </summary>
    private const int MinLength = 4 + 4 + 1 + 1 + 1 + 1 + 1 + 4 + 1; // sentinel + reqId + schema + mask + enabled + model + preset + tokenLen + min 1 byte token

    /// <summary>
    /// Attempts to parse a noise cancellation control datagram.
    /// Returns null on any malformed input.
    /// </summary>
    public static NcControlPacket? TryParse(byte[] buffer, int length)
    {
        // The bounds are checked before any reads, so every fixed offset up to 17 lies inside the
        // datagram.
        if (length < MinLength || length > MaxDatagramBytes)
        {
            return null;
        }

        int sentinel = BitConverter.ToInt32(buffer, 0);
        if (sentinel != 1)
        {
            return null;
        }

        var schema = buffer[4];
        if (schema != SchemaVersion)
        {
            return null;
        }

        uint requestId = BitConverter.ToUInt32(buffer, 5);
        // Request id 0 is rejected, so a valid packet always carries a nonzero id.
        if (requestId == 0)
        {
            return null;
        }

        byte mask = buffer[9];
        if (mask == 0)
        {
            // A packet with no populated fields is dropped.
            return null;
        }

        // Reserved bits must be zero.
        if ((mask & 0xF8) != 0)
        {
            return null;
        }

        // All three bytes are read whatever the mask says. Bytes whose mask bit is clear are not
        // range-checked, but they are still packed into PayloadBits.
        byte enabledByte = buffer[10];
        byte modelByte = buffer[11];
        byte presetByte = buffer[12];

        // Validate per-field bounds for whichever fields are set.
        if ((mask & MaskEnabled) != 0 && enabledByte > 1)
        {
            return null;
        }
        if ((mask & MaskModel) != 0 && modelByte > 1)
        {
            return null;
        }
        if ((mask & MaskPreset) != 0 && presetByte > 3)
        {
            return null;
        }

        int tokenLength = BitConverter.ToInt32(buffer, 13);
        if (tokenLength < 1 || tokenLength > 40)
        {
            return null;
        }
        // The datagram must end exactly at the token. For example, a 40-byte token needs a 57-byte
        // datagram.
        if (17 + tokenLength != length)
        {
            // Token length must match the datagram tail exactly.
            return null;
        }

        // Example: mask 0x07, enabled 1, model 0 and preset 2 give PayloadBits 0x02000107.
        return new NcControlPacket
        {
            RequestId = requestId,
            Enabled = (mask & MaskEnabled) != 0 ? enabledByte == 1 : null,
            Model = (mask & MaskModel) != 0 ? modelByte : null,
            Preset = (mask & MaskPreset) != 0 ? presetByte : null,
            PairingToken = Encoding.UTF8.GetString(buffer, 17, tokenLength),
            PayloadBits = mask | ((uint)enabledByte << 8) | ((uint)modelByte << 16) | ((uint)presetByte << 24),
        };
    }
}
