/*
 * Binds the page to the injected authentication view model and has that model set up its menu
 * service with this page each time it appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Authentication;

public partial class AuthenticationProcessingPage : ContentPage
{
    public AuthenticationProcessingPage(AuthenticationViewModel authenticationViewModel)
    {
        InitializeComponent();
        // OnAppearing casts BindingContext back to AuthenticationViewModel, so it must be set here
        // first.
        BindingContext = authenticationViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ((AuthenticationViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
    }
}
