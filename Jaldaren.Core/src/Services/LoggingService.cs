/*
 * Writes a JaldarenError to the injected logger, turning its severity into a log level and
 * emitting category, user message and technical details as structured fields along with any
 * attached exception.
 */
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Models;
using System;
namespace Jaldaren.Core.Services;
public class LoggingService : ILoggingService
{
    private readonly ILogger<LoggingService> _logger;

    public LoggingService(ILogger<LoggingService> logger)
    {
        _logger = logger;
    }

    public void LogError(JaldarenError error)
    {
        // Fatal has no higher log level, so it shares Critical with Critical; any unlisted
        // severity logs as Error.
        var logLevel = error.Severity switch
        {
            ErrorSeverity.Info => LogLevel.Information,
            ErrorSeverity.Warning => LogLevel.Warning,
            ErrorSeverity.Error => LogLevel.Error,
            ErrorSeverity.Critical => LogLevel.Critical,
            ErrorSeverity.Fatal => LogLevel.Critical,
            _ => LogLevel.Error
        };

        _logger.Log(logLevel, error.Exception, "[{Category}] {UserMessage} - {TechnicalDetails}",
            error.Category, error.UserMessage, error.TechnicalDetails);
    }
}
