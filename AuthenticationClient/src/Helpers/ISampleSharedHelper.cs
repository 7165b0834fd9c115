namespace AuthenticationClient.Helpers;

//See: https://docs.microsoft.com/en-us/xamarin/get-started/platform-code-scenarios
// There are many options on how to implement this scenario, and each one has pros and cons.
// The goal here is to share the interface and to keep the method assignment in one place per platform.

public interface ISampleSharedHelper
{
    /// <summary>
    /// Shared helper counterpart to ISamplePlatformHelper.
    /// </summary>
    string PublicHelperMethod(string input);
}
