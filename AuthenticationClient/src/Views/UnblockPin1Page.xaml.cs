using AuthenticationClient.Resources.Languages;
using AuthenticationClient.ViewModels;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Views;

public partial class UnblockPin1Page : ContentPage
{
    public const string ActiveTokenInfoParameter = "activeTokenInfo";

    public UnblockPin1Page(UnblockPin1ViewModel unblockPin1ViewModel)
    {
        InitializeComponent();
        // OnAppearing reads this view model back from BindingContext, so replacing it with another
        // type skips menu setup.
        BindingContext = unblockPin1ViewModel;
    }

    protected override async void OnAppearing()
    {
        // Focus is set before the await, so the PUK entry gets focus on each appearance without
        // waiting for menu initialization.
        pukCodeEntryView.SetFocus();

        await (BindingContext as UnblockPin1ViewModel)?.InitializeMenuServiceAsync(this);
    }
}
