/*
 * Models an application error as a get-only record of category, severity, a user message,
 * technical details, an optional exception, a suggested action and a context dictionary, and
 * offers a static factory for a fixed set of cases. The constructor stamps each error with a new
 * GUID string and the current UTC time, so two errors built from identical arguments still differ
 * in ErrorId and Timestamp. The factory methods supply fixed wording, severity and recoverability,
 * inserting only the caller's device name, operation, packet number, version, file name or
 * component into the messages.
 */
namespace Jaldaren.Core.Models;

/// <summary>
/// Describes an application error with a user-facing message, technical
/// details and an optional suggested action.
/// </summary>
public class JaldarenError
{
    public string ErrorId { get; }
    public DateTime Timestamp { get; }
    public ErrorCategory Category { get; }
    public ErrorSeverity Severity { get; }
    public string UserMessage { get; }
    public string TechnicalDetails { get; }
    public Exception? Exception { get; }
    public bool IsRecoverable { get; }
    public string? SuggestedAction { get; }
    /// <summary>
    /// The property is get-only, but the dictionary itself can still be changed; a dictionary
    /// passed to the constructor is stored as given, so later changes by the caller show up here,
    /// and when none is passed the error gets its own empty one.
    /// </summary>
    public Dictionary<string, object> Context { get; }

    /// <summary>
    /// isRecoverable defaults to true, so an error is unrecoverable only when false is passed, as
    /// CriticalStartupError and UnhandledException do.
    /// </summary>
    public JaldarenError(
        ErrorCategory category,
        ErrorSeverity severity,
        string userMessage,
        string technicalDetails,
        Exception? exception = null,
        bool isRecoverable = true,
        string? suggestedAction = null,
        Dictionary<string, object>? context = null)
    {
        ErrorId = Guid.NewGuid().ToString();
        Timestamp = DateTime.UtcNow;
        Category = category;
        Severity = severity;
        UserMessage = userMessage;
        TechnicalDetails = technicalDetails;
        Exception = exception;
        IsRecoverable = isRecoverable;
        SuggestedAction = suggestedAction;
        Context = context ?? [];
    }
}

/// <summary>
/// Factory methods for common error scenarios
/// </summary>
public static class ErrorFactory
{
    public static JaldarenError NetworkConnectionLost(string deviceName, Exception? ex = null)
        => new JaldarenError(
            ErrorCategory.Network,
            ErrorSeverity.Warning,
            $"Connection to {deviceName} was lost",
            "Network connection timeout or device disconnected",
            ex,
            isRecoverable: true,
            suggestedAction: "Check if the Android device is still connected to the same network");

    /// <summary>
    /// The operation name appears only in TechnicalDetails, so every driver failure shows the user
    /// the same message.
    /// </summary>
    public static JaldarenError DriverCommunicationError(string operation, Exception? ex = null)
        => new JaldarenError(
            ErrorCategory.Driver,
            ErrorSeverity.Error,
            "Unable to communicate with the audio driver",
            $"Driver operation '{operation}' failed",
            ex,
            isRecoverable: true,
            suggestedAction: "Try restarting the application. If the problem persists, reinstall Jaldaren");

    /// <summary>
    /// No suggested action is passed here, so SuggestedAction stays null for decoding errors.
    /// </summary>
    public static JaldarenError AudioDecodingError(int packetNumber, Exception? ex = null)
        => new JaldarenError(
            ErrorCategory.Audio,
            ErrorSeverity.Warning,
            "Audio packet decoding failed",
            $"Failed to decode packet {packetNumber}",
            ex,
            isRecoverable: true);

    public static JaldarenError UpdateDownloadFailed(string version, Exception? ex = null)
        => new JaldarenError(
            ErrorCategory.Update,
            ErrorSeverity.Warning,
            $"Failed to download update {version}",
            "Update download failed or was interrupted",
            ex,
            isRecoverable: true,
            suggestedAction: "Check your internet connection and try again later");

    public static JaldarenError ConfigurationLoadError(string fileName, Exception? ex = null)
        => new JaldarenError(
            ErrorCategory.Configuration,
            ErrorSeverity.Error,
            "Failed to load application settings",
            $"Configuration file '{fileName}' could not be loaded",
            ex,
            isRecoverable: true,
            suggestedAction: "Settings will be reset to defaults");

    /// <summary>
    /// Critical severity and unrecoverable; UnhandledException below is the only factory here that
    /// uses Fatal.
    /// </summary>
    public static JaldarenError CriticalStartupError(string component, Exception? ex = null)
        => new JaldarenError(
            ErrorCategory.General,
            ErrorSeverity.Critical,
            $"Failed to initialize {component}",
            $"Critical component '{component}' could not be started",
            ex,
            isRecoverable: false,
            suggestedAction: "Please restart the application");

    /// <summary>
    /// Unlike the other factories, the exception is required: its type name is read for
    /// TechnicalDetails, so a null argument throws NullReferenceException before any error is
    /// built.
    /// </summary>
    public static JaldarenError UnhandledException(Exception ex)
        => new JaldarenError(
            ErrorCategory.General,
            ErrorSeverity.Fatal,
            "An unexpected error occurred",
            $"Unhandled exception: {ex.GetType().Name}",
            ex,
            isRecoverable: false,
            suggestedAction: "The application will now close. Please report this error if it continues to occur");
}
