using AuthenticationClient;
using Foundation;
using UIKit;

namespace AuthenticationClient;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp()
    {
        return MauiProgram.CreateMauiApp();
    }

    public override bool OpenUrl(UIApplication application, NSUrl url, NSDictionary options)
    {
        if (Microsoft.Maui.Controls.Application.Current is App app && url != null)
        {
            // new Uri throws UriFormatException if AbsoluteString is not a valid absolute URI.
            // Here that happens before true is returned.
            app.HandleOnAppLinkRequestReceived(new Uri(url.AbsoluteString));
            // Return true because custom URL scheme can be called via browser openUrl.
            return true;
        }

        // This path is reached when no App instance exists yet or url is null, and the base
        // implementation decides.
        return base.OpenUrl(application, url, options);
    }

    public override void BuildMenu(IUIMenuBuilder builder)
    {
        // The base menu must be built first so that the removals below have menus to act on.
        base.BuildMenu(builder);

        builder.RemoveMenu(UIMenuIdentifier.File.GetConstant());         // Remove Share, AutoFill, Import/Export, etc
        builder.RemoveMenu(UIMenuIdentifier.Edit.GetConstant());         // Remove the default Edit menu
        builder.RemoveMenu(UIMenuIdentifier.Format.GetConstant());       // Remove Font > Default, Reset, etc
        builder.RemoveMenu(UIMenuIdentifier.View.GetConstant());         // Remove View > Show/Hide Sidebar, etc
        builder.RemoveMenu(UIMenuIdentifier.Window.GetConstant());       // Remove Window > Bring All to Front, etc.
        builder.RemoveMenu(UIMenuIdentifier.Help.GetConstant());         // Remove the default Help menu
    }

    /// <summary>
    /// Overrides the "About" menu option.     
    /// </summary>
    [Export("orderFrontStandardAboutPanel:")]
    public void DisplayAbout(NSObject withSender)
    {
        var app = Microsoft.Maui.Controls.Application.Current as App;
        // Does nothing if the current application is not an App.
        app?.DisplayAppInformation();
    }
}
