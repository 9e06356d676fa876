/*
 * Settings page that gets its view model from the app's service container, binds to it, and
 * disposes it on navigation away. Helpers turn a checking flag and version string into button
 * state and text.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Jaldaren.Client.ViewModels;

namespace Jaldaren.Client.Pages
{
    public sealed partial class SettingsPage : Page
    {
        public SettingsViewModel ViewModel { get; }

        public SettingsPage()
        {
            InitializeComponent();
            // GetRequiredService throws if SettingsViewModel is not registered, so construction
            // fails instead of leaving ViewModel null.
            ViewModel = App.Current.Services.GetRequiredService<SettingsViewModel>();
            DataContext = ViewModel;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            ViewModel.Dispose();
            base.OnNavigatedFrom(e);
        }

        private string GetUpdateMessage(string version)
        {
            return "Version " + version + " is available for download.";
        }

        private bool IsCheckButtonEnabled(bool isChecking)
        {
            // The button is disabled while a check runs: isChecking true returns false.
            return !isChecking;
        }

        private string GetCheckButtonText(bool isChecking)
        {
            if (!isChecking)
            {
                return "Check for Updates";
            }
            return "Checking...";
        }
    }
}
