/*
 * Shows a page bound to the injected RegisterCardViewModel and, on each appearance, has that view
 * model start its menu service with this page.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.RegisterCard;

public partial class RegisterCardProcessingPage : ContentPage
{
    public RegisterCardProcessingPage(RegisterCardViewModel registerCardViewModel)
    {
        InitializeComponent();

        BindingContext = registerCardViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Skips initialization if the binding context is no longer a RegisterCardViewModel.
        if (BindingContext is RegisterCardViewModel viewModel)
        {
            await viewModel.InitializeMenuServiceAsync(this);
        }
    }
}
