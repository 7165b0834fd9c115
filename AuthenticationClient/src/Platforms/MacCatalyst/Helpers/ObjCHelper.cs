/*
 * Declares several managed signatures for the one native objc_msgSend function, so that each
 * AppKit call marshals its receiver, selector and extra argument with matching types.
 */
using System.Runtime.InteropServices;

namespace AuthenticationClient.Platforms.MacCatalyst.Helpers;

/// <summary>
/// objc_msgSend with the argument and return types the tray's AppKit calls need.
/// </summary>
public static class ObjCHelper
{
    private const string ObjCLibrary = "/usr/lib/libobjc.dylib";
    private const string MessageSend = "objc_msgSend";

    /// <summary>
    /// Name prefixes give the return type and suffixes the extra argument's type. A caller must
    /// pick the declaration that matches the selector's native signature.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = MessageSend)]
    public static extern IntPtr IntPointerObjectiveCMessageSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = MessageSend)]
    public static extern IntPtr IntPointerObjectiveCMessageSendNfloat(IntPtr receiver, IntPtr selector, double value);

    [DllImport(ObjCLibrary, EntryPoint = MessageSend)]
    public static extern void VoidObjectiveCMessageSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = MessageSend)]
    public static extern void VoidObjectiveCMessageSendIntPointer(IntPtr receiver, IntPtr selector, IntPtr value);

    [DllImport(ObjCLibrary, EntryPoint = MessageSend)]
    public static extern void VoidObjectiveCMessageSendBool(IntPtr receiver, IntPtr selector, bool value);

    [DllImport(ObjCLibrary, EntryPoint = MessageSend)]
    public static extern bool BoolObjectiveCMessageSendLong(IntPtr receiver, IntPtr selector, long value);
}
