/*
 * Backs the settings page. ApplyQueryAttributes takes the active card and the list of connected
 * cards from the navigation query and stores them in observable properties for the page to bind.
 * The commands either navigate to another page or open a configured web address in the browser.
 * The PIN-change and active-card commands pass ActiveTokenInfo on as a navigation parameter, so
 * they rely on a non-empty query having set it first.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Services;
using AuthenticationClient.Views.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Services;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;

/// <summary>
/// The settings page: the active card and the app's version, and the ways on: change the PIN,
/// about, the active card's credentials, and the configured addresses.
/// </summary>
public partial class SettingsViewModel : BaseViewModel, IQueryAttributable
{
    private readonly ILocalConfigurationService localConfigurationService;

    [ObservableProperty]
    private TokenInfo? activeTokenInfo;

    [ObservableProperty]
    private List<TokenInfo> connectedTokens = new();

    /// <summary>
    /// Fills the localized Settings_Version format with the installed app's version string.
    /// </summary>
    public string CurrentAppVersionNumber => string.Format(Resources.Languages.App.Settings_Version, AppInfo.Current.VersionString);

    public SettingsViewModel(ILocalConfigurationService localConfigurationService, IMenuService menuService) : base(menuService)
    {
        this.localConfigurationService = localConfigurationService;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // An empty query leaves both properties as they were. A non-empty query must carry both
        // keys, because the dictionary indexer throws KeyNotFoundException for a missing key.
        if (query.Count != 0)
        {
            ActiveTokenInfo = query[SettingsPage.ActiveTokenInfoParameter] as TokenInfo;
            // A missing list, or a value of another type, becomes an empty list instead of null.
            ConnectedTokens = query[SettingsPage.ConnectedTokensParameter] as List<TokenInfo> ?? new();
        }
    }

    [RelayCommand]
    private async Task GoToChangeAuthenticationCodePageAsync()
    {
        await GotoPage(nameof(ChangePin1Page), new NavigationParameters(ChangePin1Page.ActiveTokenInfoParameter, ActiveTokenInfo!).GetParameters());
    }

    [RelayCommand]
    private async Task GoToAboutJalvetorPageAsync()
    {
        // This goes straight through Shell and GotoPage is not used, because the About page needs
        // no parameters.
        await Shell.Current.GoToAsync(nameof(AboutJalvetorPage));
    }

    [RelayCommand]
    private async Task GoToActiveJalvetorPageAsync()
    {
        var parameters = new NavigationParameters(ActiveJalvetorPage.ActiveTokenInfoParameter, ActiveTokenInfo!);
        // The active-card page gets the full list of connected cards as well as the active one.
        parameters.AddParameter(ActiveJalvetorPage.ConnectedTokensParameter, ConnectedTokens);
        await GotoPage(nameof(ActiveJalvetorPage), parameters.GetParameters());
    }

    [RelayCommand]
    private async Task GoToTestJalvetorUrlAsync()
    {
        // The Uri constructor throws UriFormatException if the configured address is not an
        // absolute URI.
        await Browser.OpenAsync(new Uri(localConfigurationService.JalvetorTestUrl));
    }

    [RelayCommand]
    private async Task GoToJalvetorPortalUrlAsync()
    {
        await Browser.OpenAsync(new Uri(localConfigurationService.JalvetorPortalUrl));
    }

    [RelayCommand]
    private async Task GoToMyPagesUrlAsync()
    {
        await Browser.OpenAsync(new Uri(localConfigurationService.JalvetorMyPagesUrl));
    }
}
