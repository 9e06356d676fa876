/*
 * Declares a single entry point for logging structured JaldarenError values.
 */
using Jaldaren.Core.Models;

namespace Jaldaren.Core.Services;

public interface ILoggingService
{
    void LogError(JaldarenError error);
}
