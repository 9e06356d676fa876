namespace Jaldaren.Core.Models;

/// <summary>
/// Leading sentinel of a <see cref="ControlPacket"/>; only the version announcement (-1) exists.
/// </summary>
public enum ControlPacketType
{
    VersionInfo = -1
}
