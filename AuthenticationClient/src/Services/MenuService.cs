/*
 * Builds a page's menu bar holding a single environment menu. InitializeMenuAsync records the
 * page, and RefreshMenuAsync rebuilds the whole menu from the stored switcher state and the
 * configuration's current environment name, replacing what the page showed. The menu's items call
 * back into the toggle and switch methods, which save their choice through the preferences service
 * and then refresh again. RefreshMenuAsync does nothing until a page has been given.
 */
using Common.Services;
using Microsoft.Extensions.Logging;
using Lang = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Services;

/// <summary>
/// The menu bar of the page on screen: an environment menu whose switcher, when turned on, lists
/// the environments; picking one makes it the active environment of the local configuration.
/// </summary>
public class MenuService : IMenuService
{
    /// <summary>
    /// Menu order of the environment entries; each name is passed to SwitchEnvironmentAsync exactly
    /// as written here.
    /// </summary>
    private static readonly string[] EnvironmentNames =
    [
        ILocalConfigurationService.EnvironmentNameLocal,
        ILocalConfigurationService.EnvironmentNameDevelopment,
        ILocalConfigurationService.EnvironmentNameUitest,
        ILocalConfigurationService.EnvironmentNameTest,
        ILocalConfigurationService.EnvironmentNameQa,
        ILocalConfigurationService.EnvironmentNameProduction
    ];

    private readonly ILocalConfigurationService localConfigurationService;
    private readonly IPreferencesService preferencesService;
    private readonly ILogger logger;
    /// <summary>
    /// The one page whose menu is rebuilt; each InitializeMenuAsync call replaces it, so only the
    /// last page given gets refreshed.
    /// </summary>
    private ContentPage? page;

    public MenuService(ILocalConfigurationService localConfigurationService, IPreferencesService preferencesService, ILogger logger)
    {
        this.localConfigurationService = localConfigurationService;
        this.preferencesService = preferencesService;
        this.logger = logger;
    }

    public Task InitializeMenuAsync(ContentPage contentPage)
    {
        page = contentPage;
        return Task.CompletedTask;
    }

    public async Task RefreshMenuAsync()
    {
        if (page == null)
        {
            return;
        }
        // The state is read once per rebuild and captured by the toggle command, which saves its
        // opposite, so each click flips between showing and hiding the list.
        var switcherActive = await preferencesService.GetMenuEnvironmentSwitcherStateAsync();
        var environmentMenu = new MenuBarItem { Text = Lang.Menu_Environment };
        environmentMenu.Add(new MenuFlyoutItem
        {
            Text = switcherActive ? Lang.Menu_HideEnvironments : Lang.Menu_ShowEnvironments,
            Command = new Command(async () => await ToggleEnvironmentSwitcherAsync(!switcherActive))
        });
        if (switcherActive)
        {
            foreach (var name in EnvironmentNames)
            {
                // The name equal to the configuration's current name, compared exactly, is
                // prefixed with "✓ "; every other name gets no prefix.
                var marker = name == localConfigurationService.ConfigurationName ? "✓ " : string.Empty;
                environmentMenu.Add(new MenuFlyoutItem { Text = marker + name, Command = new Command(async () => await SwitchEnvironmentAsync(name)) });
            }
        }
        // Clearing first makes each refresh replace the menu instead of adding another environment
        // menu beside the old one.
        page.MenuBarItems.Clear();
        page.MenuBarItems.Add(environmentMenu);
    }

    private async Task ToggleEnvironmentSwitcherAsync(bool active)
    {
        await preferencesService.SetMenuEnvironmentSwitcherStateAsync(active);
        await RefreshMenuAsync();
    }

    /// <summary>False, and the active environment kept, when the configuration has no such environment.</summary>
    public async Task<bool> SwitchEnvironmentAsync(string environmentName)
    {
        // The configuration is switched first; only when it succeeds is the name saved and the
        // menu rebuilt, so the check mark moves to the new environment.
        if (!localConfigurationService.SwitchActiveEnvironmentSettings(environmentName))
        {
            logger.LogWarning("Unknown environment: {environment}", environmentName);
            return false;
        }
        await preferencesService.SetActiveEnvironmentAsync(environmentName);
        await RefreshMenuAsync();
        return true;
    }
}
