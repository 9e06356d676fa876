namespace Jaldaren.Core.Utils;

public static class OsVersionHelper
{
    /// <summary>
    /// A short name for the beacon, such as "Windows 11 (22631)"; builds from 22000 on are Windows 11.
    /// </summary>
    public static string GetFriendlyOsVersion()
    {
        var version = Environment.OSVersion.Version;
        if (!OperatingSystem.IsWindows())
            return $"{Environment.OSVersion.Platform} {version}";
        var name = version.Major == 10 && version.Build >= 22000 ? "Windows 11" : $"Windows {version.Major}";
        return $"{name} ({version.Build})";
    }
}
