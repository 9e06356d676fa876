/*
 * Allows a fixed number of acquisitions per window, and the window restarts on the first call that
 * comes at least one window length after its start.
 */
using System;
namespace Jaldaren.Core.Services;
public sealed class SlidingWindowRateLimiter
{
    private int _max;
    private TimeSpan _window;
    private readonly object _lock = new();
    private DateTime _windowStart = DateTime.MinValue;
    private int _count;

    public SlidingWindowRateLimiter(int maxPerWindow, TimeSpan window)
    {
        _max = maxPerWindow;
        _window = window;
    }

    /// <summary>
    /// Example with max 3 and a one second window: calls at 0, 0.2 and 0.5 s succeed, 0.7 s fails,
    /// and 1.0 s starts a new window and succeeds.
    /// </summary>
    public bool TryAcquire(DateTime now)
    {
        lock (_lock)
        {
            if (now - _windowStart >= _window)
            {
                _windowStart = now;
                _count = 0;
            }
            if (_count >= _max) return false;
            _count++;
            return true;
        }
    }
}
