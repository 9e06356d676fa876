/*
 * Builds the About page, resolves its view model from the app's service container and binds it as
 * the data context, logging each step.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Jaldaren.Client.ViewModels;
using Serilog;

namespace Jaldaren.Client.Pages;

public sealed partial class AboutPage : Page
{
    public AboutViewModel ViewModel { get; }

    public AboutPage()
    {
        try
        {
            Log.Information("AboutPage constructor called");
            this.InitializeComponent();

            try
            {
                // Failure here is logged and swallowed, so the page still shows but ViewModel
                // stays null and its bindings get no data.
                ViewModel = App.Current.Services.GetRequiredService<AboutViewModel>();
                this.DataContext = ViewModel;
                Log.Information("AboutViewModel loaded successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load AboutViewModel");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to initialize AboutPage");
            throw;
        }
    }
}
