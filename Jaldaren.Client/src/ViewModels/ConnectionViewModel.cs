/*
 * Exposes connection and driver status to XAML bindings by keeping one ConnectionState and
 * deriving display text, brushes, an InfoBar severity and a problem flag from it. Status arrives
 * through the aggregator's StatusChanged event, which is subscribed in the constructor. The
 * handler hands the update to the UI dispatcher, copies each field into the existing State object,
 * and then raises change notifications for the derived properties. The connect and disconnect
 * commands pass through to the connection controller and log any failure. Dispose detaches the
 * handler and sets a flag that both the handler and its queued work check.
 */
using Jaldaren.Core.Models;
using Jaldaren.Core.Services;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Media;
using Jaldaren.Client.Services;

namespace Jaldaren.Client.ViewModels;

/// <summary>
/// ViewModel for the connection status bindings, following MVVM pattern
/// </summary>
public partial class ConnectionViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Started and stopped by the two commands, and read again after every status update so
    /// IsConnecting follows the controller's own flag.
    /// </summary>
    private readonly IConnectionController _connectionController;
    private readonly IStatusAggregator _statusAggregator;
    /// <summary>
    /// Used only by OnStatusChanged, whose field copying and notifications run as work queued on
    /// this dispatcher.
    /// </summary>
    private readonly IDispatcherQueueProvider _dispatcherQueueProvider;
    private readonly ILogger<ConnectionViewModel> _logger;
    /// <summary>
    /// Set by Dispose(bool). It is checked before enqueuing and again inside the queued callback,
    /// because work enqueued just before disposal can still run afterwards.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Assigning State raises PropertyChanged for all seven derived properties below.
    /// OnStatusChanged changes fields in place and never goes through this setter, so it raises the
    /// same seven by hand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    [NotifyPropertyChangedFor(nameof(DriverStatusText))]
    [NotifyPropertyChangedFor(nameof(DriverStatusBrush))]
    [NotifyPropertyChangedFor(nameof(DriverStatusSeverity))]
    [NotifyPropertyChangedFor(nameof(DriverStatusMessage))]
    [NotifyPropertyChangedFor(nameof(IsDriverProblem))]
    [NotifyPropertyChangedFor(nameof(StatusTextBrush))]
    private ConnectionState state;

    /// <summary>
    /// Set to true while ConnectAsync awaits StartAsync. It is also overwritten with the
    /// controller's IsConnecting after each status update, so either source can change it last.
    /// </summary>
    [ObservableProperty]
    private bool isConnecting;

    public ConnectionViewModel(
        IConnectionController connectionController,
        IStatusAggregator statusAggregator,
        IDispatcherQueueProvider dispatcherQueueProvider,
        ILogger<ConnectionViewModel> logger)
    {
        _connectionController = connectionController;
        _statusAggregator = statusAggregator;
        _dispatcherQueueProvider = dispatcherQueueProvider;
        _logger = logger;

        // Initialize state with default ConnectionState (prevents null reference)
        State = new ConnectionState();

        // Subscribe to centralized status changes from the service
        _statusAggregator.StatusChanged += OnStatusChanged;
        _logger.LogInformation("ConnectionViewModel initialized");
    }

    public string ConnectionStatusText
    {
        get
        {
            var state = this.State;
            // Comparing the nullable result with true gives "Not Connected" both when IsConnected
            // is false and when State is null.
            return state?.IsConnected == true
                ? "Connected"
                : "Not Connected";
        }
    }

    public Microsoft.UI.Xaml.Media.Brush StatusTextBrush
    {
        get
        {
            var state = this.State;
            // Matches the exact, case-sensitive StatusText strings. Any other text, including
            // null, falls to gray; for example "Waiting for Connection" shows green like
            // "Connected". Each read creates a new brush.
            return (state?.StatusText) switch
            {
                "Connected" => new SolidColorBrush(Microsoft.UI.Colors.Green),
                "Waiting for Connection" => new SolidColorBrush(Microsoft.UI.Colors.Green),
                "Checking..." => new SolidColorBrush(Microsoft.UI.Colors.Gray),
                "Stopped" => new SolidColorBrush(Microsoft.UI.Colors.Gray),
                "Driver Not Installed" => new SolidColorBrush(Microsoft.UI.Colors.Red),
                "Driver Error" => new SolidColorBrush(Microsoft.UI.Colors.Red),
                "Disconnected" => new SolidColorBrush(Microsoft.UI.Colors.Gray),
                _ => new SolidColorBrush(Microsoft.UI.Colors.Gray)
            };
        }
    }


    public string DriverStatusText
    {
        get
        {
            var state = this.State;
            // Uses the same DriverStatus cases as DriverStatusBrush, DriverStatusSeverity and
            // DriverStatusMessage, and a null State or an unlisted value takes the default arm. A
            // new DriverStatus value needs an arm in all four switches and a decision in
            // IsDriverProblem.
            return state?.DriverStatus switch
            {
                DriverStatus.Checking => "Checking...",
                DriverStatus.NotInstalled => "Not Installed",
                DriverStatus.InstalledAndActive => "Installed and Active",
                DriverStatus.RestartRequired => "Restart Required",
                DriverStatus.Error => "Error",
                _ => "Unknown"
            };
        }
    }

    public Microsoft.UI.Xaml.Media.Brush DriverStatusBrush
    {
        get
        {
            var state = this.State;
            return state?.DriverStatus switch
            {
                DriverStatus.Checking => new SolidColorBrush(Microsoft.UI.Colors.Gray),
                DriverStatus.InstalledAndActive => new SolidColorBrush(Microsoft.UI.Colors.Green),
                DriverStatus.NotInstalled => new SolidColorBrush(Microsoft.UI.Colors.Red),
                DriverStatus.RestartRequired => new SolidColorBrush(Microsoft.UI.Colors.Orange),
                DriverStatus.Error => new SolidColorBrush(Microsoft.UI.Colors.Red),
                _ => new SolidColorBrush(Microsoft.UI.Colors.Gray)
            };
        }
    }

    public Microsoft.UI.Xaml.Controls.InfoBarSeverity DriverStatusSeverity
    {
        get
        {
            var state = this.State;
            return state?.DriverStatus switch
            {
                DriverStatus.Checking => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational,
                DriverStatus.InstalledAndActive => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
                DriverStatus.NotInstalled => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
                DriverStatus.RestartRequired => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning,
                DriverStatus.Error => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
                _ => Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational
            };
        }
    }

    public bool IsDriverProblem
    {
        get
        {
            var state = this.State;
            var driverStatus = state?.DriverStatus;
            // Only NotInstalled, RestartRequired and Error give true. Checking, InstalledAndActive
            // and a null State give false; for example RestartRequired gives true while the
            // severity is Warning.
            return driverStatus == DriverStatus.NotInstalled ||
                   driverStatus == DriverStatus.RestartRequired ||
                   driverStatus == DriverStatus.Error;
        }
    }

    public string DriverStatusMessage
    {
        get
        {
            var state = this.State;
            return state?.DriverStatus switch
            {
                DriverStatus.Checking => "Determining driver status...",
                DriverStatus.InstalledAndActive => "The Jaldaren virtual audio device is installed and ready to receive audio.",
                DriverStatus.NotInstalled => "The Jaldaren driver is not installed. Please install the driver to enable audio streaming.",
                DriverStatus.RestartRequired => "The Jaldaren driver is installed. Restart Windows to finish setting up the virtual audio device.",
                DriverStatus.Error => "The Jaldaren driver encountered an error. Please check the system event log for details.",
                _ => "Unable to determine driver status."
            };
        }
    }


    [RelayCommand]
    private async Task ConnectAsync()
    {
        try
        {
            // Raised before the await so the UI sees it during the start attempt. The finally
            // block clears it even when StartAsync throws.
            IsConnecting = true;
            await _connectionController.StartAsync();
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the command's task completes normally.
            _logger.LogError(ex, "Failed to connect");
        }
        finally
        {
            IsConnecting = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        try
        {
            // No busy flag is set for disconnecting; a failure is logged and swallowed in the same
            // way as in ConnectAsync.
            await _connectionController.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect");
        }
    }

    private void OnStatusChanged(object? sender, ConnectionState newState)
    {
        if (_disposed)
        {
            return;
        }

        // Null-conditional access lets a null newState still be logged before the dispatch.
        _logger.LogTrace("OnStatusChanged called with StatusText={StatusText}, DriverStatus={DriverStatus}", 
            newState?.StatusText, newState?.DriverStatus);
        
        // Ensure UI updates happen on the UI thread
        _dispatcherQueueProvider.DispatcherQueue.TryEnqueue(() =>
        {
            // Dispose may have run between enqueuing and execution, so a late callback stops here.
            if (_disposed)
            {
                return;
            }

            _logger.LogTrace("Updating UI with new state");
            
            // Update the State object with new values (which will raise PropertyChanged on the State object)
            if (newState != null && state != null)
            {
                // Copies into the existing State instance instead of replacing it, so bindings
                // holding that object keep the same reference. A null newState or a null State
                // skips the copy and the notifications, but IsConnecting below is still refreshed.
                state.StatusText = newState.StatusText;
                state.Ip = newState.Ip;
                state.IsConnected = newState.IsConnected;
                state.ConnectionInfo = newState.ConnectionInfo;
                state.IsListening = newState.IsListening;
                state.DriverStatus = newState.DriverStatus;
                state.IsDriverRunning = newState.IsDriverRunning;
                state.DriverVersion = newState.DriverVersion;
                state.StatusState = newState.StatusState;
                state.IsInitialized = newState.IsInitialized;
                state.IsStartupComplete = newState.IsStartupComplete;
                state.SignalStrength = newState.SignalStrength;
                state.DeviceName = newState.DeviceName;
                state.PacketsReceived = newState.PacketsReceived;
                state.BytesReceived = newState.BytesReceived;

                // Manually raise PropertyChanged for all computed properties so UI bindings update
                OnPropertyChanged(nameof(ConnectionStatusText));
                OnPropertyChanged(nameof(StatusTextBrush));
                OnPropertyChanged(nameof(DriverStatusText));
                OnPropertyChanged(nameof(DriverStatusBrush));
                OnPropertyChanged(nameof(DriverStatusSeverity));
                OnPropertyChanged(nameof(DriverStatusMessage));
                OnPropertyChanged(nameof(IsDriverProblem));
            }
            // Runs whether or not the copy above happened.
            if (!_disposed && _connectionController != null)
            {
                // Replaces any value set by ConnectAsync with the controller's current flag.
                IsConnecting = _connectionController.IsConnecting;
            }
        });
    }

    public void Dispose()
    {
        // Follows the standard dispose pattern: managed cleanup through Dispose(true), then no
        // finalizer pass.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls no-ops, so the handler is removed at most once.
        if (_disposed)
            return;

        if (disposing)
        {
            // Unsubscribe from events
            if (_statusAggregator != null)
            {
                // Without this, the aggregator keeps a reference to this instance and keeps
                // invoking the handler.
                _statusAggregator.StatusChanged -= OnStatusChanged;
            }

            _logger.LogInformation("ConnectionViewModel disposed");
        }

        // Set even when disposing is false, so the handler and any queued work stop either way.
        _disposed = true;
    }
}
