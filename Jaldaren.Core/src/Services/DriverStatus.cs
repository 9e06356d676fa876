namespace Jaldaren.Core.Services;

/// <summary>
/// State of the Jaldaren virtual audio driver as DriverManager reports it.
/// </summary>
public enum DriverStatus
{
    Unknown,
    Checking,
    NotInstalled,
    Installing,
    InstalledAndActive,
    RestartRequired,
    Uninstalling,
    Error
}
