using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldaren.Core.Services;

namespace Jaldaren.Client.ViewModels;

/// <summary>
/// ViewModel for displaying driver installation and runtime status.
/// </summary>
public partial class DriverViewModel : ObservableObject
{
    private readonly IDriverManager _driverManager;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(StatusColor))]
    private DriverStatus _status;

    [ObservableProperty]
    private bool _isDriverRunning;

    [ObservableProperty]
    private string _driverVersion = "Unknown";

    /// <summary>
    /// Initializes a new instance of the <see cref="DriverViewModel"/> class.
    /// </summary>
    /// <param name="driverManager">The driver manager service.</param>
    public DriverViewModel(IDriverManager driverManager)
    {
        _driverManager = driverManager;
        // Seeds Status from the manager so bindings have a value before the asynchronous refresh
        // completes.
        Status = _driverManager.Status;
        // Fire-and-forget: the constructor does not wait, and an exception from the refresh is not
        // observed here.
        _ = RefreshStatusAsync();
    }

    /// <summary>
    /// Gets the text representation of the current driver status.
    /// </summary>
    public string StatusText => Status switch
    {
        DriverStatus.Checking => "Checking driver status...",
        DriverStatus.NotInstalled => "Driver not installed",
        DriverStatus.InstalledAndActive => "Driver installed and active",
        DriverStatus.RestartRequired => "Driver installed - restart required",
        DriverStatus.Error => "Driver error",
        _ => "Unknown status"
    };

    /// <summary>
    /// Gets the color representation for the current driver status.
    /// </summary>
    public string StatusColor => Status switch
    {
        DriverStatus.Checking => "Gray",
        DriverStatus.NotInstalled => "Red",
        DriverStatus.InstalledAndActive => "Green",
        DriverStatus.RestartRequired => "Orange",
        DriverStatus.Error => "Red",
        _ => "Gray"
    };

    /// <summary>
    /// Refreshes the driver status by checking installation and runtime state.
    /// </summary>
    [RelayCommand]
    private async Task RefreshStatusAsync()
    {
        // Shown while both checks are awaited; each Status assignment also raises StatusText and
        // StatusColor.
        Status = DriverStatus.Checking;

        var isInstalled = await _driverManager.IsInstalledAsync();
        // Running is queried even when not installed, so IsDriverRunning is always taken from this
        // result.
        var isRunning = await _driverManager.IsRunningAsync();

        // RestartRequired is never set here: installed but not running is reported as Error.
        if (!isInstalled)
        {
            Status = DriverStatus.NotInstalled;
        }
        else if (isRunning)
        {
            Status = DriverStatus.InstalledAndActive;

            // Get the actual version from Windows
            var actualVersion = await _driverManager.GetVersionAsync();
            // A null version leaves the previous DriverVersion, initially "Unknown", in place.
            if (actualVersion != null)
            {
                DriverVersion = actualVersion.ToString();
            }
        }
        else
        {
            Status = DriverStatus.Error;
        }

        IsDriverRunning = isRunning;
    }
}
