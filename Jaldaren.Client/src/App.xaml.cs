/*
 * Bootstraps the WinUI application around a generic host that is already built. The constructor
 * takes the logger and window manager from the host's services, loads the XAML and installs a
 * global exception handler before any window exists. On launch, the host starts on a background
 * task while the main window is created and activated on the calling thread, so the window can
 * appear before hosted services have finished starting.
 */
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Jaldaren.Client.Hosting;

namespace Jaldaren.Client;

/// <summary>
/// Application entry point with integrated logging and GlobalExceptionHandler.
/// </summary>
public partial class App : Application
{
    private readonly Microsoft.Extensions.Hosting.IHost _host;
    private readonly Microsoft.Extensions.Logging.ILogger<App> _logger;
    private readonly WindowManager _windowManager;
    private readonly Infrastructure.GlobalExceptionHandler _exceptionHandler;

    /// <summary>
    /// Hides the base Current so callers get the typed App; the cast throws if the running
    /// application is not an App.
    /// </summary>
    public static new App Current => (App)Microsoft.UI.Xaml.Application.Current;
    public IServiceProvider Services => _host.Services;
    public Window? Window => _windowManager?.MainWindow;

    public App(Microsoft.Extensions.Hosting.IHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));

        // Get services from host
        _logger = _host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
        _windowManager = _host.Services.GetRequiredService<WindowManager>();

        // Runs after the services are resolved, so a missing registration fails before any XAML is
        // loaded.
        InitializeComponent();

        // Initialize GlobalExceptionHandler
        _exceptionHandler = new Infrastructure.GlobalExceptionHandler(
            _host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Infrastructure.GlobalExceptionHandler>>(),
            this,
            _host.Services.GetRequiredService<Core.Services.ITelemetryService>());
        _exceptionHandler.Initialize();

        _logger.LogInformation("App initialized");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _logger.LogInformation("Application launching");

        // Start the host (non-blocking, runs in background)
        _ = Task.Run(async () =>
        {
            try
            {
                // Tied to Program.AppCancellation so a shutdown can cancel the start; a failure is
                // only logged and the window is still shown.
                await _host.StartAsync(Program.AppCancellation.Token);
                _logger.LogInformation("Host services started");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start host services");
            }
        });

        // Create and show the main window
        var mainWindow = _windowManager.CreateMainWindow();
        mainWindow.Activate();

        _logger.LogInformation("Application launched");
    }

    public void ShowMainWindow()
    {
        _windowManager.ShowMainWindow();
    }
}
