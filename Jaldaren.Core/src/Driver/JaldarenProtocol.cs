namespace Jaldaren.Core.Driver;

/// <summary>
/// Control codes of the Jaldaren driver device (\\.\JaldarenV2), each built as
/// CTL_CODE(FILE_DEVICE_UNKNOWN, function, METHOD_BUFFERED, FILE_ANY_ACCESS).
/// </summary>
public static class JaldarenProtocol
{
    private const uint FileDeviceUnknown = 0x00000022;
    private const uint MethodBuffered = 0;
    private const uint FileAnyAccess = 0;

    /// <summary>In: <see cref="RegisterRingIn"/>; out: <see cref="RegisterRingOut"/>.</summary>
    public const uint IOCTL_REGISTER_RING = (FileDeviceUnknown << 16) | (FileAnyAccess << 14) | (0x800 << 2) | MethodBuffered;

    /// <summary>No buffers; revokes the mapping registered by <see cref="IOCTL_REGISTER_RING"/>.</summary>
    public const uint IOCTL_UNREGISTER_RING = (FileDeviceUnknown << 16) | (FileAnyAccess << 14) | (0x801 << 2) | MethodBuffered;

    /// <summary>No buffers; drops the ring and its buffered audio.</summary>
    public const uint IOCTL_RESET_BUFFER = (FileDeviceUnknown << 16) | (FileAnyAccess << 14) | (0x802 << 2) | MethodBuffered;

    /// <summary>In: the lag multiplier as a 4-byte unsigned integer.</summary>
    public const uint IOCTL_SET_LAG_MULTIPLIER = (FileDeviceUnknown << 16) | (FileAnyAccess << 14) | (0x803 << 2) | MethodBuffered;

    /// <summary>Out: <see cref="DiagOut"/>.</summary>
    public const uint IOCTL_JALDAREN_GET_DIAG = (FileDeviceUnknown << 16) | (FileAnyAccess << 14) | (0x804 << 2) | MethodBuffered;
}
