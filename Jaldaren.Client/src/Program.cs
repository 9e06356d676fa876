using Jaldaren.Client.DeepFilterNet;
using Jaldaren.Client.Services;
using Jaldaren.Core;
using Jaldaren.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Serilog;

namespace Jaldaren.Client;

/// <summary>
/// Entry point: logging, the single-instance guard, the generic host, then the WinUI application.
/// </summary>
public static class Program
{
    /// <summary>
    /// Cancelled in the finally block once the UI loop has ended, so work started with this token
    /// stops before the host is stopped.
    /// </summary>
    internal static readonly CancellationTokenSource AppCancellation = new();

    /// <summary>
    /// The UI thread's queue, set once Application.Start runs.
    /// </summary>
    public static DispatcherQueue? UiDispatcherQueue { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jaldaren", "logs");
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(logDirectory, "jaldaren-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7)
            .CreateLogger();

        // A null result means another instance holds the mutex, so that instance is brought
        // forward and this process exits without building the host.
        var mutex = SingleInstanceHelper.TryAcquireSingleInstance(Log.Logger);
        if (mutex == null)
        {
            SingleInstanceHelper.ActivateExistingInstance(Log.Logger);
            // Flushes here because this early return happens before the try, so the finally block
            // below never runs on this path.
            Log.CloseAndFlush();
            return;
        }

        IHost? host = null;
        try
        {
            host = CreateHostBuilder(args).Build();

            // Nothing else starts the driver detection that the network pipeline waits for.
            _ = host.Services.GetRequiredService<IDriverManager>().InitializeAsync(AppCancellation.Token)
                .ContinueWith(t => Log.Error(t.Exception, "Driver initialization failed"), TaskContinuationOptions.OnlyOnFaulted);
            host.Services.GetRequiredService<IStartupService>().ApplyDefaultOnce();

            WinRT.ComWrappersSupport.InitializeComWrappers();
            // Application.Start blocks until the WinUI application exits, so the finally block
            // runs at shutdown.
            Application.Start(_ =>
            {
                // Captured on the UI thread so the dispatcher queue provider can hand it to code
                // running on other threads.
                UiDispatcherQueue = DispatcherQueue.GetForCurrentThread();
                SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(UiDispatcherQueue));
                new App(host);
            });
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application terminated unexpectedly");
        }
        finally
        {
            AppCancellation.Cancel();
            if (host != null)
            {
                try
                {
                    // Waits at most five seconds for hosted services to stop before disposing the
                    // host.
                    host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error stopping host");
                }
                host.Dispose();
            }
            mutex.ReleaseMutex();
            mutex.Dispose();
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// The host as the application composes it; <c>--no-driver</c> runs without the driver device.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseSerilog()
            .ConfigureServices((context, services) =>
            {
                services.AddJaldarenCore();
                // These come after AddJaldarenCore, so they replace its driver services, because
                // the container resolves the last registration for a type.
                if (args.Contains("--no-driver"))
                {
                    services.AddSingleton<IDriverService, NoOpDriverService>();
                    services.AddSingleton<IDriverManager, NoOpDriverManager>();
                }
                // Binds the "DeepFilterNet" configuration section, and a missing section leaves
                // the settings at their defaults.
                services.Configure<DeepFilterNetSettings>(context.Configuration.GetSection("DeepFilterNet"));
                services.AddJaldarenUI();
            });
}
