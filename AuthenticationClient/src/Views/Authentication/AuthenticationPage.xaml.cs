using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Authentication;
/// <summary>
/// Represents the authentication page.
/// </summary>
public partial class AuthenticationPage : ContentPage
{
    /// <summary>
    /// The parameter name for the active token info in navigation.
    /// </summary>
    public const string ActiveTokenInfoParameter = "activeTokenInfo";
    /// <summary>
    /// The parameter name for the ordered certificate in navigation.
    /// </summary>
    public const string OrderedCertificateParameter = "OrderedCertificate";

    /// <summary>
    /// Initializes a new instance of the <see cref="AuthenticationPage"/> class.
    /// </summary>
    public AuthenticationPage(AuthenticationViewModel authenticationViewModel)
    {
        InitializeComponent();
        // The XAML bindings are compiled against AuthenticationViewModel, and OnAppearing casts
        // BindingContext back to that type.
        BindingContext = authenticationViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Focus moves to the PIN entry only after the menu service initialization has completed.
        await ((AuthenticationViewModel?)BindingContext)?.InitializeMenuServiceAsync(this);
        pinCodeEntryView.SetFocus();
    }
}
