using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;

namespace Jaldaren.Client.Services;

/// <summary>
/// Provides access to the DispatcherQueue for thread-safe UI updates.
/// </summary>
public class DispatcherQueueProvider : IDispatcherQueueProvider
{
    private readonly DispatcherQueue _dispatcherQueue;

    /// <summary>
    /// Initializes a new instance of the <see cref="DispatcherQueueProvider"/> class.
    /// </summary>
    /// <param name="dispatcherQueue">The DispatcherQueue instance.</param>
    public DispatcherQueueProvider(DispatcherQueue dispatcherQueue)
    {
        // Failing here surfaces a missing queue at construction rather than at the first UI
        // update.
        _dispatcherQueue = dispatcherQueue ?? throw new ArgumentNullException(nameof(dispatcherQueue));
    }

    /// <summary>
    /// Gets the DispatcherQueue instance.
    /// </summary>
    public DispatcherQueue DispatcherQueue => _dispatcherQueue;
}
