using AuthenticationClient.Helpers;
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.RegisterCard;

public partial class RegisterCardPage : ContentPage
{
    public const string ActiveTokenInfoParameter = "activeTokenInfo";
    public const string UnregisteredCertificatesParameter = "unregCert";

    public RegisterCardPage(RegisterCardViewModel registerCardViewModel)
    {
        InitializeComponent();
        BindingContext = registerCardViewModel;
        
        // the following lines are placed before first page appearing to let
        // the page UI be available with values after xaml binding done:
        Task.Run(async () => await registerCardViewModel.InitializeMenuServiceAsync(this));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Repeats on every appearance, so returning to the page refreshes the menu state.
        await ((RegisterCardViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
        // Runs only after that initialization completes, so the PIN entry takes focus last.
        pinCodeEntryView.SetFocus();
    }
}
