using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Client.ViewModels;

public partial class AboutViewModel : ObservableObject
{
    private readonly ILogger<AboutViewModel> _logger;

    [ObservableProperty]
    private string _appName = "Jaldaren";

    [ObservableProperty]
    private string _appDescription = "Virtual Microphone for Audio Streaming";

    [ObservableProperty]
    private string _appVersion;

    [ObservableProperty]
    private string _copyright;

    public AboutViewModel(ILogger<AboutViewModel> logger)
    {
        _logger = logger;

        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
        AppVersion = version.ToString();

        var copyrightAttribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>();
        Copyright = copyrightAttribute?.Copyright ?? "Copyright © Example Corp 2026";
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // UseShellExecute lets the operating system choose the program that opens the web
            // address; any exception is logged instead of escaping the command.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://www.virtual-mic.example",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open website");
        }
    }
}
