using Common.Services;
using MacHost;
using Microsoft.Extensions.DependencyInjection;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Services;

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
        // The view models start their initialisation on the thread pool; tests that wait on the UI
        // loop must not leave it short of threads.
        ThreadPool.SetMinThreads(32, 32);
        Environment.SetEnvironmentVariable("MACHOST_DATA", Directory.CreateTempSubdirectory().FullName);
        return Host.Start(typeof(AuthenticationClient.AppDelegate));
    });

    public static Host Host => StartedHost.Value;

    public static T Get<T>() where T : notnull => Host.AppDelegate.Services.GetRequiredService<T>();

    /// <summary>Runs the work on the UI loop and waits for it.</summary>
    public static T Run<T>(Func<Task<T>> work) => Host.Invoke(work).GetAwaiter().GetResult();

    public static void Run(Func<Task> work) => Host.Invoke(work).GetAwaiter().GetResult();

    /// <summary>The card as the app's card service lists it now (on the UI loop, where the app lists it too), with the server's configuration (PIN lengths) stored.</summary>
    public static TokenInfo Card()
    {
        Get<IPreferencesService>().SetConfigurationHashAsync(string.Empty).GetAwaiter().GetResult();
        Get<IConfigurationService>().GetConfigurationAsync().GetAwaiter().GetResult();
        var cards = Get<ICardManagementService>();
        var token = Host.Invoke(() =>
        {
            if (!cards.IsInitialized) cards.Initialize();
            return Assert.Single(cards.GetAvailableTokens(true));
        });
        return new TokenInfo { Token = token, TokenSerialNumber = token.GetSerialNumber() };
    }

    public static Page CurrentPage => Host.Invoke(() => Shell.Current.CurrentPage);

    /// <summary>
    /// The main page's view model once the start-up has read the card, with the app back on the
    /// main page.
    /// </summary>
    public static AuthenticationClient.ViewModels.MainViewModel Main()
    {
        var main = Get<AuthenticationClient.ViewModels.MainViewModel>();
        var deadline = DateTime.Now.AddSeconds(30);
        while ((main.IsBusy || (main.ActiveTokenInfo == null && main.CurrentMessageState == AuthenticationClient.Helpers.GenericMessageState.None)) && DateTime.Now < deadline) Thread.Sleep(100);
        if (main.ActiveTokenInfo == null)
        {
            // An earlier test's card work (an unblock closes every session) may have made the last read fail.
            Run(() => main.RefreshCommand.ExecuteAsync(null));
        }
        Run(() => Shell.Current.Navigation.PopToRootAsync());
        // The main page appears again and reads the card: that is let finish.
        Thread.Sleep(100);
        while (main.IsBusy && DateTime.Now < deadline) Thread.Sleep(50);
        Thread.Sleep(300);
        return main;
    }
}
