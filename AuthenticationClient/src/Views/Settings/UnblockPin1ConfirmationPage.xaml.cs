/*
 * Binds the page to an UnblockPin1ViewModel and has that view model initialize its menu service
 * with this page, once from the constructor and again on each appearance.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class UnblockPin1ConfirmationPage
{
    public UnblockPin1ConfirmationPage(UnblockPin1ViewModel unblockPin1ViewModel)
    {
        InitializeComponent();
        BindingContext = unblockPin1ViewModel;

        // Runs on a thread-pool task that is not awaited, so the constructor returns before
        // initialization finishes.
        Task.Run(async () => { await unblockPin1ViewModel.InitializeMenuServiceAsync(this); });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        await ((UnblockPin1ViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
    }
}
