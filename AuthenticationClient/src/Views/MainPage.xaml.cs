/*
 * The view model comes from dependency injection and becomes the binding context. On every
 * appearance the page first sets up the menu service with itself, then runs the view model's own
 * appearing logic.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views;

public partial class MainPage : ContentPage
{
    public MainPage(MainViewModel mainViewModel)
    {
        InitializeComponent();
        BindingContext = mainViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var viewModel = (MainViewModel)BindingContext;
        await viewModel.InitializeMenuServiceAsync(this);
        await viewModel.OnAppearingAsync();
    }
}
