using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Jaldaren.Client.ViewModels;

namespace Jaldaren.Client.Pages;

public sealed partial class ConnectionPage : Page
{
    public ConnectionViewModel ViewModel { get; }

    public ConnectionPage()
    {
        InitializeComponent();
        ViewModel = App.Current.Services.GetRequiredService<ConnectionViewModel>();
        DataContext = ViewModel;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // The view model unsubscribes from the status aggregator when the page is left.
        ViewModel.Dispose();
        base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Connect and Disconnect stay disabled while a connect is in progress.
    /// </summary>
    private bool IsButtonEnabled(bool isConnecting)
    {
        return !isConnecting;
    }

    private string GetSignalText(double signalStrength)
    {
        return signalStrength.ToString("0") + " %";
    }
}
