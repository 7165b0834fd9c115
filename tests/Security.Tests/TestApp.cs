using MacHost;
using Microsoft.Extensions.DependencyInjection;

namespace Security.Tests;

/// <summary>
/// The app as Program.Main starts it on the Mac host stand-in (one per test run, preferences in a
/// folder of its own); tests take the services and view models from its DI and run UI work on its
/// UI loop.
/// </summary>
public static class TestApp
{
    private static readonly Lazy<Host> StartedHost = new(() =>
    {
        Environment.SetEnvironmentVariable("MACHOST_DATA", Directory.CreateTempSubdirectory().FullName);
        return Host.Start(typeof(AuthenticationClient.AppDelegate));
    });

    public static Host Host => StartedHost.Value;

    public static T Get<T>() where T : notnull => Host.AppDelegate.Services.GetRequiredService<T>();

    /// <summary>Runs the work on the UI loop and waits for it.</summary>
    public static T Run<T>(Func<Task<T>> work) => Host.Invoke(work).GetAwaiter().GetResult();

    public static void Run(Func<Task> work) => Host.Invoke(work).GetAwaiter().GetResult();
}
