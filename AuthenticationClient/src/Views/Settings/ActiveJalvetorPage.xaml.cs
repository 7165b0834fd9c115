using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class ActiveJalvetorPage : ContentPage
{
    public const string ActiveTokenInfoParameter = "activeTokenInfo";
    public const string ConnectedTokensParameter = "connectedTokens";

    public ActiveJalvetorPage(ActiveJalvetorViewModel activeJalvetorViewModel)
    {
        InitializeComponent();
        // The injected view model becomes the binding context, so the page's XAML bindings resolve
        // against it.
        BindingContext = activeJalvetorViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not only the first, and hands this page to the view model's
        // menu service setup.
        await (BindingContext as ActiveJalvetorViewModel)?.InitializeMenuServiceAsync(this);
    }
}
