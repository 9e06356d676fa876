/*
 * Holds a single status string for the main UI. UpdateStatus lets other code set it directly. The
 * refresh command shows "Refreshing..." for half a second and then resets the string to "Ready".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldaren.Core.Services;
using System;
using System.Threading.Tasks;

namespace Jaldaren.Client.ViewModels;

/// <summary>
/// ViewModel for the Simplified Jaldaren Main UI, following MVVM pattern
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IDriverManager _driverManager;
    private readonly INetworkService _networkService;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    public MainViewModel(
        IDriverManager driverManager,
        INetworkService networkService)
    {
        _driverManager = driverManager;
        _networkService = networkService;
    }

    public void UpdateStatus(string message)
    {
        StatusMessage = message;
    }

    [RelayCommand]
    private async Task RefreshStatusAsync()
    {
        StatusMessage = "Refreshing...";
        // This is only a pause. Any message set through UpdateStatus during the delay is
        // overwritten with "Ready" afterwards.
        await Task.Delay(500);
        StatusMessage = "Ready";
    }
}
