// Stand-in for MAUI's Mac Catalyst application delegate: launching builds the MauiApp and its window
// as the platform does (the window gets a handler carrying the MauiContext, and the Shell's first
// content is created).
using Foundation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using UIKit;

namespace Microsoft.Maui
{
    public abstract class MauiUIApplicationDelegate : NSObject
    {
        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; private set; } = null!;

        public IApplication Application { get; private set; } = null!;

        public Window Window { get; private set; } = null!;

        public UIMenuBuilder MenuBuilder { get; } = new();

        public virtual bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
        {
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            var context = new MauiContext(Services);
            ((Element)Application).Handler = new ApplicationStandInHandler(context);
            Window = (Window)Application.CreateWindow(new ActivationState(context));
            Window.Handler = new WindowStandInHandler(context);
            if (Window.Page is Shell shell)
            {
                ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
            }
            BuildMenu(MenuBuilder);
            return true;
        }

        public virtual bool OpenUrl(UIApplication application, NSUrl url, NSDictionary options) => false;

        public virtual void BuildMenu(IUIMenuBuilder builder)
        {
        }

        /// <summary>The application's handler: quitting the app ("Terminate", the command Application.Quit sends) ends the process, as the system does.</summary>
        private class ApplicationStandInHandler : ElementHandler<IApplication, object>
        {
            public ApplicationStandInHandler(IMauiContext context)
                : base(new PropertyMapper<IApplication>(), new CommandMapper<IApplication, ApplicationStandInHandler> { ["Terminate"] = (_, _, _) => Environment.Exit(0) })
            {
                SetMauiContext(context);
            }

            protected override object CreatePlatformElement() => new();
        }

        /// <summary>A handler with no native window; it carries the MauiContext for the window's pages.</summary>
        private class WindowStandInHandler : ElementHandler<IWindow, object>
        {
            public WindowStandInHandler(IMauiContext context) : base(new PropertyMapper<IWindow>())
            {
                SetMauiContext(context);
            }

            protected override object CreatePlatformElement() => new();
        }
    }
}

namespace Microsoft.Maui.Controls.Platform.Compatibility
{
    /// <summary>Stand-in for the Mac Catalyst Shell renderer: no native view is drawn here.</summary>
    public class ShellRenderer : ElementHandler<Shell, object>
    {
        public ShellRenderer() : base(new PropertyMapper<Shell>())
        {
        }

        protected override object CreatePlatformElement() => new();
    }
}
