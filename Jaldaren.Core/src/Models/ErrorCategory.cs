namespace Jaldaren.Core.Models;

/// <summary>
/// Area of the application a <see cref="JaldarenError"/> comes from.
/// </summary>
public enum ErrorCategory
{
    General,
    Network,
    Driver,
    Audio,
    Update,
    Configuration
}

/// <summary>
/// Values rise with seriousness; LoggingService maps each to a log level.
/// </summary>
public enum ErrorSeverity
{
    Info,
    Warning,
    Error,
    Critical,
    Fatal
}
