using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;

namespace Jaldaren.Client.Hosting;

/// <summary>
/// A hosted service whose work touches the UI and is therefore run on the UI thread's queue.
/// </summary>
public abstract class UiThreadHostedService : IHostedService, IDisposable
{
    protected UiThreadHostedService(ILogger logger, IServiceProvider serviceProvider)
    {
        Logger = logger;
        ServiceProvider = serviceProvider;
    }

    protected ILogger Logger { get; }

    protected IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Null until Application.Start has set up the UI thread.
    /// </summary>
    protected DispatcherQueue? DispatcherQueue => Program.UiDispatcherQueue;

    public Task StartAsync(CancellationToken cancellationToken) => OnStartingAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => OnStoppingAsync(cancellationToken);

    protected abstract Task OnStartingAsync(CancellationToken cancellationToken);

    protected abstract Task OnStoppingAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Runs the action on the UI thread and completes when it has run. Without a UI thread, or
    /// when the queue no longer takes work, nothing runs and the task completes at once.
    /// </summary>
    protected Task RunOnUiThreadAsync(Action action)
    {
        var queue = DispatcherQueue;
        if (queue == null)
        {
            Logger.LogWarning("No UI dispatcher queue; UI work skipped");
            return Task.CompletedTask;
        }
        if (queue.HasThreadAccess)
        {
            action();
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.TryEnqueue(() =>
            {
                try
                {
                    action();
                    completion.SetResult();
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }))
        {
            Logger.LogWarning("UI dispatcher queue is shut down; UI work skipped");
            completion.SetResult();
        }
        return completion.Task;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
