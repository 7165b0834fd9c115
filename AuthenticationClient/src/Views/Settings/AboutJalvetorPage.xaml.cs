/*
 * Binds to an injected view model and, each time the page appears, has it set up the menu service
 * for this page.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class AboutJalvetorPage : ContentPage
{
    public AboutJalvetorPage(AboutJalvetorViewModel aboutJalvetorViewModel)
    {
        InitializeComponent();

        BindingContext = aboutJalvetorViewModel;
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so the setup repeats after navigating back.
        await ((AboutJalvetorViewModel)BindingContext)?.InitializeMenuServiceAsync(this) ;
    }
}
