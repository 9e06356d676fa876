using System.Runtime.InteropServices;

namespace Jaldaren.Core.Models;

/// <summary>
/// The 8-byte header in front of every audio packet from the phone.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct AudioPacketHeader
{
    public ushort LastMilliMod;
    public ushort PerformanceMode;
    public int PacketNumber;
}
