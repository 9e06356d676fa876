/*
 * Hosts the app's navigation shell and its update surface. The constructor wires XAML events,
 * subscribes to the shared static exception event, and sizes the window to 900 by 700 centred in
 * the display work area. Navigation setup waits until the NavigationView has loaded: there the
 * navigation service is bound to the content frame, the Connection page is shown, and the update
 * policy state is subscribed to and applied at once. Policy changes are marshalled to the UI
 * thread and switch between a full-window required-update overlay, a banner, or nothing. Closing
 * the window removes both outside subscriptions.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Jaldaren.Client.Services;
using Jaldaren.Client.Pages;
using Jaldaren.Core.Services;

namespace Jaldaren.Client;

/// <summary>
/// Main application window with navigation
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Resolved from the app's services in NavigationView_Loaded and null before then, which is why
    /// the handlers navigate through a null-conditional call.
    /// </summary>
    private INavigationService? _navigationService;
    /// <summary>
    /// Kept so the Changed subscription can be removed when the window closes, and read for the
    /// current update when the user installs.
    /// </summary>
    private IUpdatePolicyState? _updatePolicyState;
    private IUpdateService? _updateService;
    /// <summary>
    /// Stops a second install from starting while one is being awaited; it is reset in finally
    /// whether the install succeeds, fails or throws.
    /// </summary>
    private bool _updateInstallRunning;

    public MainWindow()
    {
        try
        {
            Serilog.Log.Information("MainWindow constructor started");

            Serilog.Log.Information("Calling InitializeComponent...");
            this.InitializeComponent();
            Serilog.Log.Information("InitializeComponent completed");

            // Get window handle for centering
            IntPtr hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // The native handle is turned into a WindowId so the AppWindow and its display area
            // can be looked up for sizing and centring.
            WindowId windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
            AppWindow appWindow = AppWindow.GetFromWindowId(windowId);

            // Subscribe to global exception handler for centralized error notifications
            Serilog.Log.Information("Subscribing to ExceptionHandler...");
            // A static event holds a reference to this window for as long as the handler stays
            // subscribed, so both the catch block below and OnWindowClosed remove it.
            Core.Utils.ExceptionHandler.UnhandledException += OnUnhandledException;

            // Subscribe to Window Closed event
            Serilog.Log.Information("Subscribing to window Closed event...");
            this.Closed += OnWindowClosed;

            // Configure window
            Serilog.Log.Information("Configuring window properties...");
            this.Title = "Jaldaren";

            this.ExtendsContentIntoTitleBar = false;

            // Initialize navigation service after UI is loaded
            Serilog.Log.Information("Checking NavigationView...");
            // If a named XAML element is missing, only a warning is logged and the window still
            // opens without that wiring.
            if (this.NavigationView != null)
            {
                Serilog.Log.Information("Subscribing to NavigationView events...");
                this.NavigationView.Loaded += NavigationView_Loaded;
                this.NavigationView.ItemInvoked += NavigationView_ItemInvoked;
            }
            else
            {
                Serilog.Log.Warning("NavigationView is null after InitializeComponent");
            }

            // Handle navigation failed events
            Serilog.Log.Information("Checking ContentFrame...");
            if (this.ContentFrame != null)
            {
                Serilog.Log.Information("Subscribing to ContentFrame events...");
                this.ContentFrame.NavigationFailed += ContentFrame_NavigationFailed;
            }
            else
            {
                Serilog.Log.Warning("ContentFrame is null after InitializeComponent");
            }

            // Resize and center window
            if (appWindow != null)
            {
                Serilog.Log.Information("Resizing window...");
                // This size must match the 900 and 700 that are subtracted below when centring.
                appWindow.Resize(new Windows.Graphics.SizeInt32 { Width = 900, Height = 700 });

                // Get display area to center on screen
                Serilog.Log.Information("Getting display area...");
                var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
                if (displayArea != null)
                {
                    Serilog.Log.Information("Centering window...");
                    // Example: a 1920 by 1040 work area gives x = (1920 - 900) / 2 = 510 and y =
                    // (1040 - 700) / 2 = 170; a work area smaller than the window gives a negative
                    // offset.
                    int x = (displayArea.WorkArea.Width - 900) / 2;
                    int y = (displayArea.WorkArea.Height - 700) / 2;
                    appWindow.Move(new Windows.Graphics.PointInt32 { X = x, Y = y });
                }
            }

            Serilog.Log.Information("MainWindow constructor completed");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "MainWindow constructor error");
            // Undoes the static subscription before rethrowing, so the event keeps no reference to
            // a window whose construction failed.
            Core.Utils.ExceptionHandler.UnhandledException -= OnUnhandledException;
            throw;
        }
    }

    private void NavigationView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Get the navigation service singleton instance by type
            _navigationService = App.Current.Services.GetService<INavigationService>()!;

            // Initialize frame-based navigation
            if (_navigationService is Jaldaren.Client.Services.FrameNavigationService frameNavigationService)
            {
                // The content frame must be handed over before the first Navigate call below;
                // other navigation service implementations are used without it.
                frameNavigationService.Initialize(ContentFrame);
            }

            // The landing page is the Connection page.
            _navigationService?.Navigate(typeof(ConnectionPage));

            // Set the default selected item
            if (NavigationView.MenuItems.Count > 0)
            {
                // Highlights the first menu entry so the menu shows a selection matching the
                // landing navigation; a non-NavigationViewItem first entry is left unselected.
                var firstItem = NavigationView.MenuItems[0] as NavigationViewItem;
                if (firstItem != null)
                {
                    NavigationView.SelectedItem = firstItem;
                }
            }

            // Subscribe to the update policy. Applying the current snapshot right away makes the surface
            // correct without waiting for the next change.
            _updateService = App.Current.Services.GetService<IUpdateService>();
            _updatePolicyState = App.Current.Services.GetService<IUpdatePolicyState>();
            if (_updatePolicyState != null)
            {
                // Subscribing before reading Current means that a change arriving after the
                // snapshot is read is still delivered.
                _updatePolicyState.Changed += OnUpdatePolicyChanged;
                ApplyUpdatePolicy(_updatePolicyState.Current);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the window stays open but may lack navigation
            // or update handling.
            Log.Error(ex, "Error in NavigationView_Loaded");
        }
    }

    private void OnUpdatePolicyChanged(UpdatePolicySnapshot snapshot)
    {
        // The change may be raised off the UI thread, so marshal the UI work.
        DispatcherQueue.TryEnqueue(() => ApplyUpdatePolicy(snapshot));
    }

    private void ApplyUpdatePolicy(UpdatePolicySnapshot snapshot)
    {
        // Null when the snapshot carries no update, and then it interpolates as empty text in the
        // messages below.
        var version = snapshot.Update?.Version;
        switch (snapshot.Level)
        {
            case UpdatePolicyLevel.UpdateRequired:
                // A required update shows the overlay over the whole window until it is installed.
                UpdateRequiredMessage.Text =
                    $"Version {version} is a required update. Streaming stays disabled until it is installed.";
                UpdateRequiredOverlay.Visibility = Visibility.Visible;
                // Closed so that only the overlay is shown for a required update.
                UpdateBanner.IsOpen = false;
                break;

            case UpdatePolicyLevel.CriticalUpdate:
                UpdateRequiredOverlay.Visibility = Visibility.Collapsed;
                UpdateBanner.Severity = InfoBarSeverity.Warning;
                // A critical banner cannot be dismissed, unlike the UpdateAvailable banner below.
                UpdateBanner.IsClosable = false;
                UpdateBanner.Title = "Critical update";
                UpdateBanner.Message = $"Version {version} fixes a critical issue. Please install it now.";
                UpdateBanner.IsOpen = true;
                break;

            case UpdatePolicyLevel.UpdateAvailable:
                UpdateRequiredOverlay.Visibility = Visibility.Collapsed;
                UpdateBanner.Severity = InfoBarSeverity.Informational;
                UpdateBanner.IsClosable = true;
                UpdateBanner.Title = "Update available";
                UpdateBanner.Message = $"Version {version} is available.";
                UpdateBanner.IsOpen = true;
                break;

            // Any other level hides both the overlay and the banner.
            default:
                UpdateRequiredOverlay.Visibility = Visibility.Collapsed;
                UpdateBanner.IsOpen = false;
                break;
        }
    }

    private async void UpdateInstall_Click(object sender, RoutedEventArgs e)
    {
        var update = _updatePolicyState?.Current.Update;
        // Does nothing when there is no current update or update service, or while an install is
        // already running.
        if (update == null || _updateService == null || _updateInstallRunning) return;

        _updateInstallRunning = true;
        UpdateRequiredInstallButton.IsEnabled = false;
        UpdateInstallProgress.Visibility = Visibility.Visible;
        UpdateInstallStatus.Visibility = Visibility.Visible;
        UpdateInstallStatus.Text = "Downloading update...";

        try
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so the
            // callback can set the progress bar directly.
            var progress = new Progress<double>(p => UpdateInstallProgress.Value = p);
            var installed = await _updateService.InstallUpdateAsync(update, progress);
            if (!installed)
            {
                // The service reports the failure; this surface only says what the user should do next.
                UpdateInstallStatus.Text = "The update could not be installed. Please try again.";
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update install failed from the update policy surface");
            UpdateInstallStatus.Text = "The update could not be installed. Please try again.";
        }
        finally
        {
            // The status text is left visible so a failure message stays on screen, while the
            // button is enabled again for a retry.
            _updateInstallRunning = false;
            UpdateRequiredInstallButton.IsEnabled = true;
            UpdateInstallProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void NavigationView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        try
        {
            Serilog.Log.Information("NavigationView_ItemInvoked: IsSettingsInvoked={IsSettingsInvoked}, InvokedItem={InvokedItem}",
                args.IsSettingsInvoked, args.InvokedItem);

            // Check if args.InvokedItemContainer is a NavigationViewItem and has a Tag
            if (args.InvokedItemContainer is NavigationViewItem item && item.Tag != null)
            {
                // Navigate based on the Tag (page type name)
                string tag = item.Tag.ToString()!;
                Serilog.Log.Information("Navigating to page with tag: {Tag}", tag);
                if (!string.IsNullOrEmpty(tag))
                {
                    // The tag text is handed to the navigation service to resolve a page; items
                    // without a Tag, or with empty tag text, are ignored.
                    _navigationService?.Navigate(tag);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error in NavigationView_ItemInvoked");
        }
    }

    private void ContentFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
    {
        Serilog.Log.Error(e.Exception, "Navigation failed to {PageType}", e.SourcePageType?.Name);
        if (e.Exception != null)
        {
            Serilog.Log.Error("Navigation exception type: {ExceptionType}, Message: {Message}",
                e.Exception.GetType().Name, e.Exception.Message);
            if (e.Exception.InnerException != null)
            {
                Serilog.Log.Error("Inner exception: {InnerExceptionType}, Message: {InnerMessage}",
                    e.Exception.InnerException.GetType().Name, e.Exception.InnerException.Message);
            }
        }
        // Marking the failure handled stops the frame from raising it further once the details
        // have been logged.
        e.Handled = true;
    }

    private void OnUnhandledException(object? sender, System.UnhandledExceptionEventArgs e)
    {
        // Only Exception instances are logged; any other thrown object is ignored.
        if (e.ExceptionObject is Exception ex)
        {
            Serilog.Log.Error(ex, "Unhandled exception");
        }
    }

    /// <summary>
    /// Handle window closed event - stops listening for update policy changes
    /// </summary>
    private void OnWindowClosed(object sender, WindowEventArgs args)
    {
        if (_updatePolicyState != null)
        {
            // Keeps the policy state from holding a reference to the closed window and from
            // calling into its controls.
            _updatePolicyState.Changed -= OnUpdatePolicyChanged;
        }
        // Balances the subscription made in the constructor.
        Core.Utils.ExceptionHandler.UnhandledException -= OnUnhandledException;

        Serilog.Log.Information("Main window closed, shutting down application");
    }
}
