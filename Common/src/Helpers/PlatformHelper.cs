namespace Common.Helpers;

/// <summary>
/// Static access to the platform's IPlatformHelper; the app sets Current at start-up.
/// </summary>
public static class PlatformHelper
{
    public static IPlatformHelper Current { get; set; } = null!;

    public static string OSName => Current.OSName;

    public static string OSVersion => Current.OSVersion;
}
