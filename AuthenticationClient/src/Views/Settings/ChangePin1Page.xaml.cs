/*
 * Page behind the first PIN-change step: its view model comes through the constructor as binding
 * context, and each time the page appears the view model sets up its menu service before the
 * current-PIN entry gets focus.
 */
namespace AuthenticationClient.Views.Settings;

public partial class ChangePin1Page : ContentPage
{
#pragma warning disable IDE1006 // naming convention standards
    public const string ActiveTokenInfoParameter = "activeTokenInfo";
#pragma warning restore IDE1006 // naming convention standards

    public ChangePin1Page(ViewModels.ChangePin1ViewModel changePin1ViewModel)
    {
        InitializeComponent();
        BindingContext = changePin1ViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await ((ViewModels.ChangePin1ViewModel)BindingContext)?.InitializeMenuServiceAsync(this);

        // Runs only after the awaited setup finishes.
        currentPinCodeEntryView.SetFocus();
    }
}
