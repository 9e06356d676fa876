using Microsoft.UI.Dispatching;

namespace Jaldaren.Client.Services;

/// <summary>
/// The UI thread's queue, for view models that update bound state from other threads.
/// </summary>
public interface IDispatcherQueueProvider
{
    DispatcherQueue DispatcherQueue { get; }
}
