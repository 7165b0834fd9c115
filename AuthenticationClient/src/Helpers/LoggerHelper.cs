using Microsoft.Extensions.Logging;

namespace AuthenticationClient.Helpers;

/// <summary>
/// The app's logger for code that is not built by dependency injection; MauiProgram sets it.
/// </summary>
public static class LoggerHelper
{
    public static ILogger? Logger { get; set; }
}
