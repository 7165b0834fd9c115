using AuthenticationClient.Services;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views.Settings;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging;

namespace AuthenticationClient;

/// <summary>
/// The application: its resources, the AppShell window, the tray, and the app's URL scheme.
/// </summary>
public partial class App : Application
{
    private readonly ITrayService trayService;
    private readonly ILocalConfigurationService localConfigurationService;
    private readonly MainViewModel mainViewModel;
    private readonly ILogger logger;

    public App(ITrayService trayService, ILocalConfigurationService localConfigurationService, MainViewModel mainViewModel, ILogger logger)
    {
        this.trayService = trayService;
        this.localConfigurationService = localConfigurationService;
        this.mainViewModel = mainViewModel;
        this.logger = logger;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new AppShell());
        window.Destroying += (_, _) => OnWindowClosing();
        StartTray();
        return window;
    }

    /// <summary>
    /// With MinimizeOnClose, closing the window hides the app to the tray instead of quitting it.
    /// </summary>
    private void OnWindowClosing()
    {
        try
        {
            if (localConfigurationService.MinimizeOnClose)
            {
                trayService.HideApplication();
            }
            else
            {
                Quit();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The app could not be hidden: {message}", ex.Message);
        }
    }

    /// <summary>
    /// Starts the menu bar icon; a click shows the app. Where the Objective-C runtime is missing the
    /// tray cannot start: that is logged and the app goes on without it.
    /// </summary>
    private void StartTray()
    {
        try
        {
            trayService.Initialize();
            trayService.ClickHandler = trayService.ShowApplication;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The tray could not be started: {message}", ex.Message);
        }
    }

    /// <summary>
    /// A jalvetor:// link from a relying party: its autostart token starts the authentication flow.
    /// </summary>
    public void HandleOnAppLinkRequestReceived(Uri uri)
    {
        var link = new JalvetorUrl(uri.OriginalString);
        logger.LogDebug("App link received (autostart token present: {present})", !string.IsNullOrEmpty(link.AutoStartToken));
        if (!string.IsNullOrEmpty(link.AutoStartToken))
        {
            Dispatcher.Dispatch(async () => await mainViewModel.CheckPendingRequestsAsync(link.AutoStartToken));
        }
    }

    /// <summary>The app menu's About: the about page.</summary>
    public void DisplayAppInformation()
    {
        Dispatcher.Dispatch(async () => await Shell.Current.GoToAsync(nameof(AboutJalvetorPage)));
    }
}
