using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.Hosting;

/// <summary>
/// The notification-area icon; its menu shows the main window or exits the application.
/// </summary>
public sealed class TrayIconService : UiThreadHostedService
{
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;
    private const uint LR_DEFAULTSIZE = 0x40;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint fuLoad);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private TrayIconWithContextMenu? _trayIcon;
    private IntPtr _iconHandle;

    public TrayIconService(ILogger<TrayIconService> logger, IServiceProvider serviceProvider)
        : base(logger, serviceProvider)
    {
    }

    /// <summary>
    /// True once the icon is in the notification area; the window hides to the tray only then.
    /// </summary>
    public bool IsInitialized { get; private set; }

    protected override Task OnStartingAsync(CancellationToken cancellationToken) => RunOnUiThreadAsync(() =>
    {
        try
        {
            // Zero width and height together with LR_DEFAULTSIZE load the icon at the system's
            // default icon size.
            _iconHandle = LoadImage(IntPtr.Zero, Path.Combine(AppContext.BaseDirectory, "Assets", "Jaldaren.ico"),
                IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
            _trayIcon = new TrayIconWithContextMenu("Jaldaren")
            {
                Icon = _iconHandle,
                ToolTip = "Jaldaren",
                ContextMenu = new PopupMenu
                {
                    Items =
                    {
                        new PopupMenuItem("Show Jaldaren", (_, _) => ShowMainWindow()),
                        new PopupMenuSeparator(),
                        new PopupMenuItem("Exit", (_, _) => ExitApplication()),
                    },
                },
            };
            // IsInitialized becomes true only after Create returns. Any exception is logged and
            // not rethrown, so startup goes on without the icon and the window does not hide to
            // the tray.
            _trayIcon.Create();
            IsInitialized = true;
            Logger.LogInformation("Tray icon created");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create tray icon");
        }
    });

    protected override Task OnStoppingAsync(CancellationToken cancellationToken) => RunOnUiThreadAsync(RemoveIcon);

    private void ShowMainWindow() => ServiceProvider.GetRequiredService<WindowManager>().ShowMainWindow();

    private void ExitApplication()
    {
        Logger.LogInformation("Exit chosen from the tray menu");
        RemoveIcon();
        // The icon is removed before Exit is called. RemoveIcon may run again when the host stops,
        // and its null and zero checks make that second call do nothing.
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    private void RemoveIcon()
    {
        // Cleared first so the window stops hiding to the tray while the icon is being taken down.
        IsInitialized = false;
        _trayIcon?.Dispose();
        _trayIcon = null;
        if (_iconHandle != IntPtr.Zero)
        {
            // The handle came from LoadImage, so it is released here. Zeroing it keeps a second
            // call from destroying it again.
            DestroyIcon(_iconHandle);
            _iconHandle = IntPtr.Zero;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon?.Dispose();
        }
        base.Dispose(disposing);
    }
}
