/*
 * Keeps one main window for a hosted service tied to the UI thread. Starting the service creates
 * nothing; the window is built on demand by CreateMainWindow or ShowMainWindow. Building it gets
 * the AppWindow, hooks its Closing event, sets the icon, sizes it to 900x700 and centres it on the
 * nearest display's work area. While the tray icon service reports itself initialized, a close
 * request is cancelled and the window is only hidden. Stopping the service closes the window on
 * the UI thread and clears the fields, so a later show builds a fresh window.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.IO;
using WinRT.Interop;

namespace Jaldaren.Client.Hosting;

/// <summary>
/// Manages the main application window lifecycle and visibility.
/// </summary>
public class WindowManager : UiThreadHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private Window? _mainWindow;
    private AppWindow? _appWindow;
    /// <summary>
    /// Set only after InitializeWindow succeeds, so a window whose setup threw is treated as absent
    /// and gets replaced on the next create.
    /// </summary>
    private bool _isWindowInitialized;

    public WindowManager(ILogger<WindowManager> logger, IServiceProvider serviceProvider)
        : base(logger, serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Window? MainWindow => _mainWindow;
    public bool IsWindowInitialized => _isWindowInitialized;

    protected override Task OnStartingAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("WindowManager service started (window creation deferred)");
        return Task.CompletedTask;
    }

    protected override async Task OnStoppingAsync(CancellationToken cancellationToken)
    {
        if (_mainWindow != null)
        {
            // Close and the field resets run on the UI thread through RunOnUiThreadAsync; if Close
            // throws, the fields keep their old values and the error is only logged.
            await RunOnUiThreadAsync(() =>
            {
                try
                {
                    _mainWindow.Close();
                    _mainWindow = null;
                    _appWindow = null;
                    _isWindowInitialized = false;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Error closing main window");
                }
            });
        }
    }

    public Window CreateMainWindow()
    {
        // Both checks are needed, because a window object can exist while its initialization
        // failed.
        if (_mainWindow != null && _isWindowInitialized)
        {
            Logger.LogDebug("Main window already exists");
            return _mainWindow;
        }

        Logger.LogInformation("Creating MainWindow...");
        
        try
        {
            _mainWindow = new MainWindow();
            InitializeWindow(_mainWindow);
            _isWindowInitialized = true;
            
            Logger.LogInformation("MainWindow created successfully");
            return _mainWindow;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create MainWindow");
            // Rethrown so callers see the failure; _isWindowInitialized stays false, so a later
            // call retries.
            throw;
        }
    }

    public void ShowMainWindow()
    {
        try
        {
            if (_mainWindow == null || !_isWindowInitialized)
            {
                if (DispatcherQueue != null)
                {
                    // Creation and showing are queued on the dispatcher, so this method returns
                    // before the window exists, and exceptions raised inside the queued work are
                    // not caught by this try block.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        CreateMainWindow();
                        ShowExistingWindow();
                    });
                }
                else
                {
                    Logger.LogWarning("Cannot show window - no dispatcher queue available");
                }
                return;
            }

            ShowExistingWindow();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error showing main window");
        }
    }

    public void HideMainWindow()
    {
        if (_appWindow != null)
        {
            try
            {
                _appWindow.Hide();
                Logger.LogDebug("Main window hidden");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error hiding main window");
            }
        }
    }

    private void InitializeWindow(Window window)
    {
        // The WinUI Window is mapped to its HWND, then to a WindowId, then to the AppWindow that
        // provides Hide, Show, Move and the Closing event.
        var hWnd = WindowNative.GetWindowHandle(window);
        var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        
        if (_appWindow != null)
        {
            // This subscription is the one Dispose removes.
            _appWindow.Closing += OnWindowClosing;
            // The icon is loaded from Assets\Jaldaren.ico under the application base directory.
            _appWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, @"Assets", "Jaldaren.ico"));
            
            ConfigureWindowSizeAndPosition();
        }
    }

    private void ConfigureWindowSizeAndPosition()
    {
        if (_appWindow == null) return;

        try
        {
            _appWindow.Resize(new Windows.Graphics.SizeInt32 { Width = 900, Height = 700 });
            
            var displayArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(_appWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
            if (displayArea != null)
            {
                // Integer centring inside the work area: a 1920x1080 area at (0,0) gives
                // (1920-900)/2 = 510 and (1080-700)/2 = 190. An area smaller than the window gives
                // a negative offset.
                int centerX = displayArea.WorkArea.X + (displayArea.WorkArea.Width - 900) / 2;
                int centerY = displayArea.WorkArea.Y + (displayArea.WorkArea.Height - 700) / 2;
                _appWindow.Move(new Windows.Graphics.PointInt32 { X = centerX, Y = centerY });

                Logger.LogDebug("Window positioned at ({X}, {Y})", centerX, centerY);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error configuring window size and position");
        }
    }

    private void ShowExistingWindow()
    {
        if (_appWindow != null)
        {
            try
            {
                _appWindow.Show();
                // Show makes the window visible; Activate then brings it to the foreground with
                // focus.
                _mainWindow?.Activate();
                Logger.LogDebug("Main window shown and activated");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error showing existing window");
            }
        }
    }

    private void OnWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The tray service is looked up at close time; a missing service yields null, which counts
        // as not initialized.
        var isTrayInitialized = (_serviceProvider.GetService(typeof(TrayIconService)) as TrayIconService)?.IsInitialized;
        if (isTrayInitialized == true)
        {
            // Cancelling keeps the same window object alive, so ShowExistingWindow can bring it
            // back later with its state intact.
            args.Cancel = true;
            HideMainWindow();
            Logger.LogDebug("Window close cancelled, minimized to tray");
        }
        else
        {
            // Tray not initialized, allow the window to close and app to exit
            args.Cancel = false;
            Logger.LogWarning("Tray icon not initialized; allowing window to close and app to exit");
        }
    }

    /// <summary>
    /// Only the event handler is detached here; the window itself is closed by OnStoppingAsync, not
    /// by Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_appWindow != null)
            {
                _appWindow.Closing -= OnWindowClosing;
            }
        }

        base.Dispose(disposing);
    }
}
