using System.Runtime.InteropServices;

namespace Jaldaren.Core.Driver;

/// <summary>
/// Header of the shared ring; the <see cref="Size"/> bytes of ring data follow it directly.
/// Positions are byte counts that only grow (they wrap at 2^32); <c>pos &amp; Mask</c> is the
/// offset into the data. The application writes WritePos, the driver writes ReadPos.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RingHeader
{
    public uint WritePos;
    public uint ReadPos;
    /// <summary>Generation of the mapping; never 0 for a registered ring.</summary>
    public uint Gen;
    public uint Size;
    public uint Mask;
}

[StructLayout(LayoutKind.Sequential)]
public struct RegisterRingIn
{
    public uint RequestedSize;
}

[StructLayout(LayoutKind.Sequential)]
public struct RegisterRingOut
{
    /// <summary>Address of the <see cref="RingHeader"/> mapped into the calling process.</summary>
    public ulong UserHeaderPtr;
    public uint Size;
    public uint Mask;
}

/// <summary>
/// Driver counters. <see cref="SizeVersion"/> is the size of the structure the driver filled.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DiagOut
{
    public uint SizeVersion;
    public ulong FillUnderruns;
    public ulong FillCount;
    public ulong BytesCopied;
    public ulong RingResets;
    public ulong PinTransitions;
}
