// Ignore Spelling: Helpers

namespace Common.Helpers;
/// <summary>
/// Reports the operating system the app is running on.
/// </summary>
public interface IPlatformHelper
{
    string OSName { get; }
    string OSVersion { get; }
}
