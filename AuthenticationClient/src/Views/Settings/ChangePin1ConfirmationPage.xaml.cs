/*
 * A page bound to the injected PIN-change view model that, on each appearance, asks it to
 * initialize its menu service with this page.
 */
namespace AuthenticationClient.Views.Settings;

public partial class ChangePin1ConfirmationPage : ContentPage
{
    public ChangePin1ConfirmationPage(ViewModels.ChangePin1ViewModel changePin1ViewModel)
    {
        InitializeComponent();
        BindingContext = changePin1ViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs after the base handler and passes the page itself.
        await ((ViewModels.ChangePin1ViewModel)BindingContext)?.InitializeMenuServiceAsync(this)!;
    }
}
