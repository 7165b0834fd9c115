/*
 * Exercises the settings, about, active-card, messages, menu and sample screens through their view
 * models and Shell navigation, starting from TestApp.Main wherever a card is needed. Commands are
 * awaited inside TestApp.Run and checked against Shell.Current.CurrentPage. Link commands are
 * checked through the last entries of Essentials.OpenedInBrowser against URLs read from
 * ILocalConfigurationService. Steps that finish after navigation are polled with bounded waits
 * instead of being checked at once. The active card, which the main view model shares, is put back
 * in a finally block after being switched.
 */
using AuthenticationClient;
using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.Services;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Settings;
using Common.Models;
using Common.Models.Api;
using Common.Services;
using MacHost;
using Tokens.Models;

namespace Security.Tests.Client;

/// <summary>
/// Settings, about, the active card, the messages, the menu and the sample page, through the view
/// models as the app joins them.
/// </summary>
public class ScreensTests
{
    /// <summary>
    /// Resolved again on every access. The tests read the expected URLs and the environment name
    /// from it.
    /// </summary>
    private static ILocalConfigurationService Local => TestApp.Get<ILocalConfigurationService>();

    [Fact]
    public void SettingsShowTheCardAndLeadOn()
    {
        var main = TestApp.Main();
        var vm = TestApp.Get<SettingsViewModel>();
        TestApp.Run(async () =>
        {
            // Passing the query parameters directly gives the view model the same card and card
            // list the main view model holds, without navigating to the settings page first.
            vm.ApplyQueryAttributes(new Dictionary<string, object> { [SettingsPage.ActiveTokenInfoParameter] = main.ActiveTokenInfo!, [SettingsPage.ConnectedTokensParameter] = main.ConnectedTokens });
            Assert.Equal("Anna Andersson", vm.ActiveTokenInfo!.PersonDisplayName);
            Assert.Equal("Version 1.0.0", vm.CurrentAppVersionNumber);
            await vm.GoToChangeAuthenticationCodePageCommand.ExecuteAsync(null);
            Assert.IsType<ChangePin1Page>(Shell.Current.CurrentPage);
            await vm.GoToAboutJalvetorPageCommand.ExecuteAsync(null);
            Assert.IsType<AboutJalvetorPage>(Shell.Current.CurrentPage);
            await vm.GoToActiveJalvetorPageCommand.ExecuteAsync(null);
            Assert.IsType<ActiveJalvetorPage>(Shell.Current.CurrentPage);
            // These three commands open browser links rather than pages; they are checked after
            // the run.
            await vm.GoToTestJalvetorUrlCommand.ExecuteAsync(null);
            await vm.GoToJalvetorPortalUrlCommand.ExecuteAsync(null);
            await vm.GoToMyPagesUrlCommand.ExecuteAsync(null);
        });
        // Only the last three openings are compared, in command order, so links opened by earlier
        // tests do not matter.
        Assert.Equal(new[] { Local.JalvetorTestUrl, Local.JalvetorPortalUrl, Local.JalvetorMyPagesUrl }.Select(u => new Uri(u)), Essentials.OpenedInBrowser.TakeLast(3));
    }

    [Fact]
    public void AboutOpensTheGuideAndLicenceAndTheAppMenuReachesIt()
    {
        TestApp.Main();
        var vm = TestApp.Get<AboutJalvetorViewModel>();
        TestApp.Run(async () =>
        {
            await vm.GoToUserManualUrlCommand.ExecuteAsync(null);
            await vm.GoToLicenseInformationUrlCommand.ExecuteAsync(null);
        });
        // The guide and the licence must open in that order, as the last two browser openings.
        Assert.Equal(new[] { Local.JalvetorUserGuideUrl, Local.JalvetorLicenseUrl }.Select(u => new Uri(u)), Essentials.OpenedInBrowser.TakeLast(2));

        // Calls the app menu's About action on the host with a null argument. The page is then
        // polled for up to ten seconds rather than checked at once.
        TestApp.Host.Invoke(() => ((AppDelegate)TestApp.Host.AppDelegate).DisplayAbout(null!));
        var deadline = DateTime.Now.AddSeconds(10);
        while (TestApp.CurrentPage is not AboutJalvetorPage && DateTime.Now < deadline) Thread.Sleep(100);
        Assert.IsType<AboutJalvetorPage>(TestApp.CurrentPage);
    }

    [Fact]
    public void ActiveCardCredentialsAreListedAndAnotherCardIsPickedInTheDropdown()
    {
        var main = TestApp.Main();
        var active = main.ActiveTokenInfo!;
        // The second card reuses the active card's token and certificates but has its own serial
        // number and holder name, so the dropdown gets two entries from one physical card.
        var other = new TokenInfo { Token = active.Token, TokenSerialNumber = "other", Certificates = active.Certificates, CertificateStatuses = new(), PersonDisplayName = "Other Holder" };
        var settings = TestApp.Get<SettingsViewModel>();
        var vm = TestApp.Get<ActiveJalvetorViewModel>();
        try
        {
            TestApp.Run(async () =>
            {
                settings.ApplyQueryAttributes(new Dictionary<string, object> { [SettingsPage.ActiveTokenInfoParameter] = active, [SettingsPage.ConnectedTokensParameter] = new List<TokenInfo> { active, other } });
                await settings.GoToActiveJalvetorPageCommand.ExecuteAsync(null);
                var page = Assert.IsType<ActiveJalvetorPage>(Shell.Current.CurrentPage);
                // The credential list fills after navigation, so it is polled for up to about five
                // seconds until it has two entries.
                for (int i = 0; i < 50 && vm.TokenContent?.Count != 2; i++) await Task.Delay(100);
                Assert.Equal(2, vm.TokenContent!.Count);
                Assert.All(vm.TokenContent, c =>
                {
                    // Every listed credential must carry the holder, identity number, issuer and
                    // organisation of the test card, and Accepted as its status.
                    Assert.Equal(("Anna Andersson", "197001011234", "Security Test CA", "Testbanken AB"), (c.SubjectName, c.PersonIdentifier, c.IssuerName, c.Organisation));
                    Assert.Equal(CredentialStatus.Accepted, c.Status.RevocationStatus!.Status);
                });
                // Listing the credentials must not change the active card.
                Assert.Equal(active.TokenSerialNumber, main.ActiveTokenInfo!.TokenSerialNumber);

                // Opening the dropdown shows a page with a single ListView. Row 1 is the second
                // card, because the card list was given as { active, other }.
                await page.GetVisualTreeDescendants().OfType<DropdownControl>().Single().ToggleDropdownCommand.ExecuteAsync(null);
                var list = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<ListView>().Single();
                list.NotifyRowTapped(1);
                // After the row is tapped, navigation returns to the card page, which is polled
                // for up to about five seconds.
                for (int i = 0; i < 50 && Shell.Current.CurrentPage != page; i++) await Task.Delay(100);
                Assert.Same(page, Shell.Current.CurrentPage);
                Assert.Same(other, vm.ActiveTokenInfo);
            });
            // Picking a card in the dropdown must also change the main view model's active card.
            Assert.Equal("other", main.ActiveTokenInfo!.TokenSerialNumber);
        }
        finally
        {
            // Restores the original card, since later tests read main.ActiveTokenInfo.
            TestApp.Run(() => { main.SetActiveToken(active); return Task.CompletedTask; });
        }
    }

    [Fact]
    public void MessagesArePagedHiddenPerCardAndSaved()
    {
        var main = TestApp.Main();
        var card = main.ActiveTokenInfo!;
        // Three messages give a position text of "1 / 3" at the start and "3 / 3" at the end.
        var messages = Enumerable.Range(1, 3).Select(i => new UserMessage { Title = $"Rubrik {i}", Message = $"Text {i}" }).ToList();
        var vm = TestApp.Get<ShowMessagesViewModel>();
        TestApp.Run(async () =>
        {
            // The page's query starts the initialisation on the thread pool; its last step shows the position.
            vm.UserMessageNavString = string.Empty;
            vm.ApplyQueryAttributes(new Dictionary<string, object> { ["activeTokenInfo"] = card, ["userMessages"] = messages });
            // Polls for up to about five seconds, because the query only starts the
            // initialisation, which finishes later.
            for (int i = 0; i < 50 && vm.UserMessageNavString != "1 / 3"; i++) await Task.Delay(100);
            // At the first message the view can only move forward.
            Assert.Equal(("1 / 3", false, true), (vm.UserMessageNavString, vm.UserMessageCanScrollBackward, vm.UserMessageCanScrollForward));
            // Moving back from the first message must stay on the first.
            await vm.ShowPreviousMessageAsync();
            Assert.Equal("Rubrik 1", vm.CurrentUserMessage.Title);
            await vm.ShowNextMessageAsync();
            await vm.ShowNextMessageAsync();
            // Three forward moves from the first message must stop at the third, so the extra move
            // does not go past the end.
            await vm.ShowNextMessageAsync();
            Assert.Equal(("3 / 3", true, false, "Rubrik 3"), (vm.UserMessageNavString, vm.UserMessageCanScrollBackward, vm.UserMessageCanScrollForward, vm.CurrentUserMessage.Title));
            // Only the third message is hidden before closing, and closing must leave just the
            // root page on the navigation stack.
            vm.CurrentUserMessage.DoNotShow = true;
            await vm.CloseAsync();
            Assert.Single(Shell.Current.Navigation.NavigationStack);
        });

        // A new helper over the same preferences reads the saved choice. The card that hid message
        // 3 now gets only messages 1 and 2, while any other serial still gets all three.
        var helper = new global::Common.Helpers.UserMessageHelper(TestApp.Get<IPreferencesService>());
        Assert.Equal(new[] { "Rubrik 1", "Rubrik 2" }, helper.FilterMessagesAsync(card.TokenSerialNumber, messages).Result.Select(m => m.Title));
        Assert.Equal(3, helper.FilterMessagesAsync("another card", messages).Result.Count);
    }

    [Fact]
    public void MenuSwitchesToKnownEnvironmentsOnly()
    {
        // Cast to the concrete MenuService for InitializeMenuAsync, RefreshMenuAsync and
        // SwitchEnvironmentAsync.
        var menu = (MenuService)TestApp.Get<IMenuService>();
        var preferences = TestApp.Get<IPreferencesService>();
        var page = TestApp.Host.Invoke(() => (ContentPage)Shell.Current.CurrentPage);
        TestApp.Run(async () =>
        {
            await menu.InitializeMenuAsync(page);
            // With the switcher turned off, the refreshed menu bar must hold just the environment
            // menu. Activating its single item must turn the switcher on and list "local" with a
            // check mark.
            await preferences.SetMenuEnvironmentSwitcherStateAsync(false);
            await menu.RefreshMenuAsync();
            var environment = Assert.Single(page.MenuBarItems);
            Assert.Equal("Miljö", environment.Text);
            ((IMenuItemController)environment.OfType<MenuFlyoutItem>().Single()).Activate();
            await Task.Delay(100);
            Assert.True(await preferences.GetMenuEnvironmentSwitcherStateAsync());
            Assert.Contains(page.MenuBarItems[0].OfType<MenuFlyoutItem>(), item => item.Text == "✓ local");

            // Switching to production is refused and the configuration stays "local". Switching to
            // local succeeds and stores "local" as the active environment.
            Assert.False(await menu.SwitchEnvironmentAsync(ILocalConfigurationService.EnvironmentNameProduction));
            Assert.Equal("local", Local.ConfigurationName);
            Assert.True(await menu.SwitchEnvironmentAsync(ILocalConfigurationService.EnvironmentNameLocal));
            Assert.Equal("local", await preferences.GetActiveEnvironmentAsync());
        });
    }

    [Fact]
    public void SamplePageRegistersTheFirstCard()
    {
        TestApp.Main();
        var vm = TestApp.Get<SampleViewModel>();
        // The sample page's command must open the registration page for the card the main view
        // model has active. The pause lets that page start before its view model is compared.
        TestApp.Run(() => vm.RegisterCardCommand.ExecuteAsync(null));
        Assert.IsType<RegisterCardPage>(TestApp.CurrentPage);
        Thread.Sleep(300);
        Assert.Equal(TestApp.Get<MainViewModel>().ActiveTokenInfo!.TokenSerialNumber, TestApp.Get<RegisterCardViewModel>().ActiveTokenInfo.TokenSerialNumber);
    }
}
