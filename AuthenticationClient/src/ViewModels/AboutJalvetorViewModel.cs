/*
 * Binds two commands that read URLs from local configuration and open them in the system browser;
 * the menu service only goes to the base view model.
 */
using Common.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Threading.Tasks;
using AuthenticationClient.Services;

namespace AuthenticationClient.ViewModels;

public partial class AboutJalvetorViewModel : BaseViewModel
{
    private readonly ILocalConfigurationService configurationService;

    public AboutJalvetorViewModel(ILocalConfigurationService configurationService, IMenuService menuService) : base(menuService)
    {
        this.configurationService = configurationService;
    }

    /// <summary>
    /// The toolkit turns this into GoToUserManualUrlCommand, dropping the Async suffix.
    /// </summary>
    [RelayCommand]
    private async Task GoToUserManualUrlAsync()
    {
        // new Uri throws on a null or relative configured value, before any browser opens.
        await Browser.OpenAsync(new Uri(configurationService.JalvetorUserGuideUrl));
    }

    [RelayCommand]
    private async Task GoToLicenseInformationUrlAsync()
    {
        await Browser.OpenAsync(new Uri(configurationService.JalvetorLicenseUrl));
    }
}
