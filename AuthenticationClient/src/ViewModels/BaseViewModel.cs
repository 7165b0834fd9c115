using AuthenticationClient.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AuthenticationClient.ViewModels;

/// <summary>
/// Base of the app's view models: the busy state, the back and quit commands, the page's menu and
/// Shell navigation.
/// </summary>
public partial class BaseViewModel : ObservableObject
{
    protected readonly IMenuService menuService;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))]
    private bool isBusy;

    public bool IsNotBusy => !IsBusy;

    public BaseViewModel(IMenuService menuService)
    {
        this.menuService = menuService;
    }

    [RelayCommand]
    private async Task GoBackAsync()
    {
        await Shell.Current.GoToAsync("..");
    }

    [RelayCommand]
    private void ExitApp()
    {
        Application.Current?.Quit();
    }

    /// <summary>Builds the menu bar for the page that appears and fills it.</summary>
    public async Task InitializeMenuServiceAsync(ContentPage contentPage)
    {
        await menuService.InitializeMenuAsync(contentPage);
        await menuService.RefreshMenuAsync();
    }

    protected async Task GotoPage(string route, IDictionary<string, object> parameters, bool animate = true)
    {
        await Shell.Current.GoToAsync(route, animate, parameters);
    }

    protected async Task NavigatePopToRootAsync()
    {
        await Shell.Current.Navigation.PopToRootAsync();
    }
}
