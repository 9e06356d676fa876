using Microsoft.Extensions.Logging;

namespace Jaldaren.Core.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Lets the task run on without waiting for it; a fault is logged instead of being lost.
    /// </summary>
    public static async void SafeFireAndForget(this ValueTask task, ILogger logger)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Fire-and-forget operation failed");
        }
    }
}
