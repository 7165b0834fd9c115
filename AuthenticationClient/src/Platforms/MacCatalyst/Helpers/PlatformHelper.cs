using Common.Helpers;
using Microsoft.Maui.Devices;

namespace AuthenticationClient.Platforms.MacCatalyst.Helpers;

/// <summary>
/// The operating system as the device reports it; Mac Catalyst runs on macOS.
/// </summary>
public class PlatformHelper : IPlatformHelper
{
    public string OSName => "macOS";

    public string OSVersion => DeviceInfo.Current.VersionString;
}
