/*
 * Puts an icon in the macOS menu bar and moves the app between regular and accessory activation by
 * sending Objective-C messages through raw runtime handles. Initialize must run first. It finds
 * the system status bar, creates a status item, takes its button and gives it a template image. It
 * then points the button's target and action at this object's exported click method. It also
 * subscribes to the shared application's hide and become-active notifications. Those callbacks run
 * HideApplication and ShowApplication, which rely on the shared application handle that Initialize
 * stored, and a button click invokes ClickHandler.
 */
using AppKit;
using AuthenticationClient.Platforms.MacCatalyst.Helpers;
using CoreGraphics;
using Foundation;
using Microsoft.Extensions.Logging;
using ObjCRuntime;
using System;
using System.IO;

namespace AuthenticationClient.Services;

public class TrayService : NSObject, ITrayService
{
    /// <summary>
    /// These handles are filled by Initialize, and ShowApplication and HideApplication use
    /// sharedApplication with the null-forgiving operator, so calling them before Initialize throws
    /// a NullReferenceException.
    /// </summary>
    private NSObject? systemStatusBar;
    private NSObject? statusBar;
    private NSObject? statusBarItem;
    private NSObject? statusBarButton;
    private NSImage? statusBarImage;
    private NSObject? sharedApplication;

    private ILogger logger;

    #region Constants

    private const string NSStatusBarHandleName = "NSStatusBar";
    private const string SystemStatusBarSelectorName = "systemStatusBar";
    private const string StatusItemWithLengthHandleName = "statusItemWithLength:";
    private const string ButtonHandleName = "button";
    private const string SetImageHandleName = "setImage:";
    private const string SetTargetHandleName = "setTarget:";
    private const string SetActionHandleName = "setAction:";
    private const string HideHandleName = "hide:";
    private const string HandleButtonClickSelectorName = "handleButtonClick:";
    /// <summary>
    /// This must equal the [Export] name on HandleClick, because the button's action selector is
    /// built from it and the runtime dispatches clicks by that name.
    /// </summary>
    private const string HandleButtonClickAttributeName = "handleButtonClick:";
    private const string NSApplicationHandleName = "NSApplication";
    private const string SharedApplicationSelectorName = "sharedApplication";
    private const string ActivateIgnoringOtherAppsHandleName = "activateIgnoringOtherApps:";
    private const string NSApplicationDidHideNotification = "NSApplicationDidHideNotification";
    private const string AppDidHideHandleName = "appDidHide:";
    private const string SetActivationPolicyHandleName = "setActivationPolicy:";
    private const string ActivationPolicyHandleName = "activationPolicy";
    private const string AppDidBecomeActiveHandleName = "appDidBecomeActive:";
    private const string NSApplicationAppDidBecomeActiveNotification = "NSApplicationDidBecomeActiveNotification";

    // https://developer.apple.com/documentation/appkit/nsstatusitem/1526582-variablelength
    private const int StatusBarItemLength = -1;
    /// <summary>
    /// The icon's size, in points, that is set on the image before it goes on the button.
    /// </summary>
    private const double TrayIconWidth = 16;
    private const double TrayIconHeight = 16;
    private const string ContentsFolderName = "Contents";
    private const string ResourcesFolderName = "Resources";
    private const string PlatformsFolderName = "Platforms";
    private const string MacCatalystFolderName = "MacCatalyst";
    private const string TrayIconFileName = "TrayIcon.pdf";

    #endregion

    public Action? ClickHandler { get; set; }

    public TrayService(ILogger logger)
    {
        this.logger = logger;
    }

    public void Initialize()
    {
        logger.LogInformation("Initializing {trayServiceName}", nameof(TrayService));

        // Class.GetHandle returns the NSStatusBar class object, and sending systemStatusBar to
        // that class yields the shared status bar instance.
        statusBar = Runtime.GetNSObject(Class.GetHandle(NSStatusBarHandleName));

        systemStatusBar = statusBar.PerformSelector(new Selector(SystemStatusBarSelectorName)) as NSObject;
        // statusItemWithLength: takes a CGFloat argument, which is why the nfloat variant of the
        // message send is used here.
        statusBarItem = Runtime.GetNSObject(ObjCHelper.IntPointerObjectiveCMessageSendNfloat(
            systemStatusBar.Handle,
            Selector.GetHandle(StatusItemWithLengthHandleName),
            StatusBarItemLength));

        statusBarButton = Runtime.GetNSObject(ObjCHelper.IntPointerObjectiveCMessageSend(
            statusBarItem.Handle,
            Selector.GetHandle(ButtonHandleName)));

        var bundle = NSBundle.MainBundle.BundlePath;
        // This resolves to <bundle>/Contents/Resources/Platforms/MacCatalyst/TrayIcon.pdf, so the
        // PDF has to be copied to that path inside the app bundle.
        var path = Path.Combine(bundle, ContentsFolderName, ResourcesFolderName, PlatformsFolderName, MacCatalystFolderName, TrayIconFileName);
        var image = new NSImage(path);
        // A template image is recolored by AppKit to match the menu bar appearance.
        image.Template = true;
        image.Size = new CGSize(TrayIconWidth, TrayIconHeight);

        ObjCHelper.VoidObjectiveCMessageSendIntPointer(statusBarButton.Handle, Selector.GetHandle(SetImageHandleName), image.Handle);
        // The button's target is this NSObject, so a click sends handleButtonClick: to this
        // instance.
        ObjCHelper.VoidObjectiveCMessageSendIntPointer(statusBarButton.Handle, Selector.GetHandle(SetTargetHandleName), this.Handle);
        ObjCHelper.VoidObjectiveCMessageSendIntPointer(statusBarButton.Handle, Selector.GetHandle(SetActionHandleName), new Selector(HandleButtonClickAttributeName).Handle);

        var applicationClass = Runtime.GetNSObject(Class.GetHandle(NSApplicationHandleName));
        sharedApplication = applicationClass.PerformSelector(new Selector(SharedApplicationSelectorName));

        // Passing sharedApplication as the sender means only notifications posted by this
        // application reach the observer.
        NSNotificationCenter.DefaultCenter.AddObserver(this, new Selector(AppDidHideHandleName), new NSString(NSApplicationDidHideNotification), sharedApplication);
        NSNotificationCenter.DefaultCenter.AddObserver(this, new Selector(AppDidBecomeActiveHandleName), new NSString(NSApplicationAppDidBecomeActiveNotification), sharedApplication);
    }

    [Export(AppDidBecomeActiveHandleName)]
    private void AppDidBecomeActive(NSNotification notification)
    {
        logger.LogDebug("Application did become active");

        ShowApplication();
    }

    [Export(AppDidHideHandleName)]
    private void AppDidHide(NSNotification notification)
    {
        logger.LogDebug("Application was hidden");

        HideApplication();
    }

    [Export(HandleButtonClickAttributeName)]
    private void HandleClick(NSObject senderStatusBarButton)
    {
        logger.LogDebug("Tray icon clicked");

        // If ClickHandler is null, a click is only logged.
        ClickHandler?.Invoke();
    }

    public void ShowApplication()
    {
        // When the current policy is Accessory, the policy is set to Regular, back to Accessory,
        // and then to Regular again below; for any other policy only the final Regular is set.
        if (ObjCHelper.IntPointerObjectiveCMessageSend(sharedApplication!.Handle, Selector.GetHandle(ActivationPolicyHandleName)) == (int)ActivationPolicy.Accessory)
        {
            ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (int)ActivationPolicy.Regular);
            ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (int)ActivationPolicy.Accessory);
        }

        ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (int)ActivationPolicy.Regular);

        // Passing true activates the app even while another application is frontmost.
        ObjCHelper.VoidObjectiveCMessageSendBool(sharedApplication.Handle, Selector.GetHandle(ActivateIgnoringOtherAppsHandleName), true);
    }

    public void HideApplication()
    {
        // In the Accessory policy the app has no Dock icon; the app is then sent hide:.
        ObjCHelper.BoolObjectiveCMessageSendLong(sharedApplication!.Handle, Selector.GetHandle(SetActivationPolicyHandleName), (int)ActivationPolicy.Accessory);

        ObjCHelper.VoidObjectiveCMessageSend(sharedApplication.Handle, Selector.GetHandle(HideHandleName));
    }

    /// <summary>
    /// The implicit values Regular = 0 and Accessory = 1 are cast to int and sent as raw
    /// NSApplicationActivationPolicy numbers, so the order of these members must not change.
    /// </summary>
    public enum ActivationPolicy
    {
        Regular,
        Accessory
    }
}
