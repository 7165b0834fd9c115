/*
 * A page that binds to the view model it is given and asks that view model to set up its menu
 * service for this page each time the page appears.
 */
using AuthenticationClient.ViewModels;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Views.Settings
{
    public partial class SettingsPage : ContentPage
    {
        public const string ActiveTokenInfoParameter = "activeTokenInfo";
        public const string ConnectedTokensParameter = "connectedTokens";
        public SettingsPage(SettingsViewModel settingsPageViewModel)
        {
            InitializeComponent();
            BindingContext = settingsPageViewModel;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, not only the first, and after the base handler.
            await ((SettingsViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
        }
    }
}
