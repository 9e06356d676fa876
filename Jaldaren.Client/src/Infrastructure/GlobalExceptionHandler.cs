using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Jaldaren.Core.Utils;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Infrastructure;

/// <summary>
/// Catches the application's, the AppDomain's and unobserved task exceptions: each is logged,
/// reported to telemetry and announced through <see cref="ExceptionHandler.UnhandledException"/>.
/// </summary>
public sealed class GlobalExceptionHandler
{
    private readonly ILogger _logger;
    private readonly App _app;
    private readonly ITelemetryService _telemetry;

    public GlobalExceptionHandler(ILogger logger, App app, ITelemetryService telemetry)
    {
        _logger = logger;
        _app = app;
        _telemetry = telemetry;
    }

    /// <summary>
    /// Each call adds another set of handlers, and every exception would then be logged and
    /// reported once per call.
    /// </summary>
    public void Initialize()
    {
        // Treated as terminating unless e.Handled is already true when this handler runs. This
        // handler never sets it.
        _app.UnhandledException += (sender, e) => Handle(sender, e.Exception, "app", isTerminating: !e.Handled);
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            // An ExceptionObject that is not an Exception is ignored.
            if (e.ExceptionObject is Exception ex)
                Handle(sender, ex, "appdomain", e.IsTerminating);
        };
        TaskScheduler.UnobservedTaskException += (sender, e) =>
        {
            // Marking the exception observed stops the runtime's unobserved-task policy from
            // escalating it. It is therefore reported as non-terminating.
            e.SetObserved();
            Handle(sender, e.Exception, "task", isTerminating: false);
        };
    }

    private void Handle(object? sender, Exception exception, string source, bool isTerminating)
    {
        var error = ErrorFactory.UnhandledException(exception);
        _logger.LogCritical(exception, "[{Category}] {UserMessage} - {TechnicalDetails} (source: {Source})",
            error.Category, error.UserMessage, error.TechnicalDetails, source);
        // Only the exception type and source go to telemetry, never the message or stack trace.
        _telemetry.TrackEvent("WINDOWS_UNHANDLED_EXCEPTION", new Dictionary<string, string>
        {
            ["exception_type"] = exception.GetType().FullName ?? exception.GetType().Name,
            ["source"] = source,
        });
        ExceptionHandler.RaiseUnhandledException(sender, exception, isTerminating);
    }
}
