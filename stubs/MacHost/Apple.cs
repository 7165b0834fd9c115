// Stand-in for the Apple platform (Foundation, ObjCRuntime, CoreGraphics, AppKit, UIKit): the members
// the app calls. Objective-C calls go to libobjc as on a Mac; here it is absent, so they throw
// DllNotFoundException, as the app is told to expect.
using System.Runtime.InteropServices;

namespace ObjCRuntime
{
    public static class Runtime
    {
        /// <summary>The managed peer of an Objective-C object handle.</summary>
        public static Foundation.NSObject GetNSObject(IntPtr handle) => handle == IntPtr.Zero ? null! : new Foundation.NSObject(handle);
    }

    public class Class
    {
        [DllImport("/usr/lib/libobjc.dylib")]
        private static extern IntPtr objc_getClass(string name);

        public static IntPtr GetHandle(string name) => objc_getClass(name);
    }

    public class Selector
    {
        [DllImport("/usr/lib/libobjc.dylib")]
        private static extern IntPtr sel_registerName(string name);

        public Selector(string name)
        {
            Name = name;
            Handle = sel_registerName(name);
        }

        public string Name { get; }

        public IntPtr Handle { get; }

        public static IntPtr GetHandle(string name) => sel_registerName(name);
    }
}

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    /// <summary>Makes a method answer an Objective-C selector; the host calls it by that name.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class ExportAttribute(string selector) : Attribute
    {
        public string Selector { get; } = selector;
    }

    public class NSObject
    {
        [DllImport("/usr/lib/libobjc.dylib")]
        private static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.dylib")]
        private static extern IntPtr class_createInstance(IntPtr cls, nuint extraBytes);

        private IntPtr handle;

        public NSObject()
        {
        }

        public NSObject(IntPtr handle)
        {
            this.handle = handle;
        }

        /// <summary>The Objective-C object behind this one, made on first use.</summary>
        public IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero)
                {
                    handle = class_createInstance(ObjCRuntime.Class.GetHandle("NSObject"), 0);
                }
                return handle;
            }
        }

        public NSObject PerformSelector(ObjCRuntime.Selector selector) => ObjCRuntime.Runtime.GetNSObject(objc_msgSend(Handle, selector.Handle));
    }

    public class NSString(string value) : NSObject
    {
        public string Value { get; } = value;

        public override string ToString() => Value;
    }

    public class NSUrl(string url) : NSObject
    {
        public string AbsoluteString { get; } = url;
    }

    public class NSDictionary : NSObject
    {
    }

    public class NSNotification : NSObject
    {
    }

    public class NSNotificationCenter : NSObject
    {
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void AddObserver(IntPtr center, IntPtr selector, IntPtr observer, IntPtr observerSelector, IntPtr name, IntPtr sender);

        public static NSNotificationCenter DefaultCenter { get; } = new();

        public void AddObserver(NSObject observer, ObjCRuntime.Selector selector, NSString name, NSObject? sender)
        {
            AddObserver(Handle, ObjCRuntime.Selector.GetHandle("addObserver:selector:name:object:"), observer.Handle, selector.Handle, name.Handle, sender?.Handle ?? IntPtr.Zero);
        }
    }

    public struct NSOperatingSystemVersion(long major, long minor, long patch)
    {
        public long Major = major;
        public long Minor = minor;
        public long PatchVersion = patch;
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new();

        /// <summary>The stand-in Mac reports macOS 15.0.</summary>
        public NSOperatingSystemVersion OperatingSystemVersion => new(15, 0, 0);
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new();

        /// <summary>The folder the app runs from stands for its bundle.</summary>
        public string BundlePath => AppContext.BaseDirectory;
    }
}

namespace CoreGraphics
{
    public struct CGSize(double width, double height)
    {
        public double Width = width;
        public double Height = height;
    }
}

namespace AppKit
{
    public class NSImage(string path) : Foundation.NSObject
    {
        public string Path { get; } = path;
        public bool Template { get; set; }
        public CoreGraphics.CGSize Size { get; set; }
    }
}

namespace UIKit
{
    public enum UIMenuIdentifier { Application, File, Edit, Format, View, Window, Help }

    public static class UIMenuIdentifierExtensions
    {
        public static Foundation.NSString GetConstant(this UIMenuIdentifier identifier) => new("com.apple.menu." + identifier.ToString().ToLowerInvariant());
    }

    public interface IUIMenuBuilder
    {
        void RemoveMenu(Foundation.NSString identifier);
    }

    /// <summary>
    /// The system's menu bar as built for the app: the standard menus, less those the app removes.
    /// </summary>
    public class UIMenuBuilder : IUIMenuBuilder
    {
        public List<string> Menus { get; } = Enum.GetValues<UIMenuIdentifier>().Select(id => id.GetConstant().Value).ToList();

        public void RemoveMenu(Foundation.NSString identifier) => Menus.Remove(identifier.Value);
    }

    public class UIApplication : Foundation.NSObject
    {
        public static UIApplication SharedApplication { get; } = new();

        /// <summary>
        /// Runs the app as the system would: makes the delegate, launches it on the UI loop, then is
        /// the screen and the hands until "quit" or the end of input.
        /// </summary>
        public static void Main(string[] args, string? principalClassName, Type delegateType)
        {
            var host = MacHost.Host.Start(delegateType);
            new MacHost.Screen(host, Console.In, Console.Out).Run();
            host.Stop();
        }
    }
}
