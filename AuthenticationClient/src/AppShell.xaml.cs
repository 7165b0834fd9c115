/*
 * Registers a Shell route for each secondary page so that navigation by route name opens the
 * matching page type. Every route key comes from nameof on the page class, so a route string used
 * in navigation must equal the class name exactly, and renaming a class renames its route.
 */
using AuthenticationClient.Views;
using AuthenticationClient.Views.Authentication;
using AuthenticationClient.Views.Messages;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Settings;

namespace AuthenticationClient;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // Loads the Shell's XAML layout before any routes are added.
        InitializeComponent();


        Routing.RegisterRoute(nameof(RegisterCardPage), typeof(RegisterCardPage));
        Routing.RegisterRoute(nameof(RegisterCardProcessingPage), typeof(RegisterCardProcessingPage));

        Routing.RegisterRoute(nameof(AuthenticationPage), typeof(AuthenticationPage));
        Routing.RegisterRoute(nameof(AuthenticationProcessingPage), typeof(AuthenticationProcessingPage));

        // Settings and its sub-pages (about, PIN change, PIN unblock, messages, active card) get
        // their own routes here.
        Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
        Routing.RegisterRoute(nameof(AboutJalvetorPage), typeof(AboutJalvetorPage));
        Routing.RegisterRoute(nameof(ChangePin1Page), typeof(ChangePin1Page));
        Routing.RegisterRoute(nameof(ChangePin1ConfirmationPage), typeof(ChangePin1ConfirmationPage));
        Routing.RegisterRoute(nameof(UnblockPin1Page), typeof(UnblockPin1Page));
        Routing.RegisterRoute(nameof(ShowMessagesPage), typeof(ShowMessagesPage));
        Routing.RegisterRoute(nameof(ActiveJalvetorPage), typeof(ActiveJalvetorPage));
        Routing.RegisterRoute(nameof(UnblockPin1ConfirmationPage), typeof(UnblockPin1ConfirmationPage));

    }

}
