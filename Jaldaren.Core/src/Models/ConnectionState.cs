/*
 * Holds the connection, driver and traffic values that the connection indicators show, with no
 * logic of its own. Each private field marked ObservableProperty gets a generated public property,
 * such as StatusText from statusText, that raises change notifications through ObservableObject
 * when its value changes. Related values such as IsConnected and StatusText are not linked, so
 * whatever updates this class must set each one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Jaldaren.Core.Services;

namespace Jaldaren.Core.Models;

/// <summary>
/// Observable connection state shown by the connection indicators.
/// </summary>
public partial class ConnectionState : ObservableObject
{
    [ObservableProperty]
    private string statusText = "Checking...";
    [ObservableProperty]
    private string ip = "-";
    [ObservableProperty]
    private bool isConnected;
    [ObservableProperty]
    private ConnectionInfo? connectionInfo;
    [ObservableProperty]
    private bool isListening;
    [ObservableProperty]
    private DriverStatus driverStatus;
    [ObservableProperty]
    private bool isDriverRunning;
    [ObservableProperty]
    private string driverVersion = "Unknown";
    [ObservableProperty]
    private ConnectionStatusState statusState;
    [ObservableProperty]
    private bool isInitialized;
    [ObservableProperty]
    private bool isStartupComplete;
    [ObservableProperty]
    private double signalStrength;
    [ObservableProperty]
    private string deviceName = "No device connected";
    [ObservableProperty]
    private long packetsReceived;
    [ObservableProperty]
    private long bytesReceived;
}
