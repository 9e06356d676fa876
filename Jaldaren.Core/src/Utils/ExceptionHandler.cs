namespace Jaldaren.Core.Utils;

/// <summary>
/// Where the application's unhandled exceptions are announced to whoever shows or records them.
/// </summary>
public static class ExceptionHandler
{
    public static event UnhandledExceptionEventHandler? UnhandledException;

    public static void RaiseUnhandledException(object? sender, Exception exception, bool isTerminating)
    {
        UnhandledException?.Invoke(sender ?? typeof(ExceptionHandler), new UnhandledExceptionEventArgs(exception, isTerminating));
    }
}
