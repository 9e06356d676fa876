namespace Jaldaren.Core.Models;

/// <summary>
/// Control packet received from Android
/// </summary>
public class ControlPacket
{
    public ControlPacketType Type { get; set; }
    public int TargetKernelVersion { get; set; }
    public int TargetProtocolVersion { get; set; }
    public int TargetMinorVersion { get; set; }
    public string TargetHash { get; set; } = string.Empty;

    public static ControlPacket? FromBytes(byte[] buffer, int length)
    {
        if (length < 4)
        {
            return null;
        }

        int type = BitConverter.ToInt32(buffer, 0);
        // Only the sentinel -1 is accepted. Any other leading value yields null rather than
        // another packet type.
        if (type != -1)
        {
            return null;
        }

        // Legacy 16-byte control packets continue to parse through the first
        // four version fields. Extended builds append a 33-byte hash
        // starting at byte 16.
        if (length < 16)
        {
            return null;
        }

        var packet = new ControlPacket
        {
            Type = (ControlPacketType)type,
            TargetKernelVersion = BitConverter.ToInt32(buffer, 4),
            TargetProtocolVersion = BitConverter.ToInt32(buffer, 8),
            TargetMinorVersion = BitConverter.ToInt32(buffer, 12)
        };

        // 49 bytes are the 16 header bytes plus the 33 hash bytes.
        if (length >= 49)
        {
            // The hash is read as exactly 33 bytes of UTF-8 from offset 16.
            packet.TargetHash = System.Text.Encoding.UTF8.GetString(buffer, 16, 33);
        }

        return packet;
    }
}
