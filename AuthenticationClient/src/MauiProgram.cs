/*
 * Builds the MAUI app. It registers handlers and fonts, then layers configuration from a local
 * JSON stream and a logging JSON file, and builds a Serilog logger from that configuration. A
 * logger is then handed to static helpers before services are registered. Services and view models
 * are registered as singletons and pages as transient. Finally the current thread's culture is
 * forced to Swedish before the app is built.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Platforms.MacCatalyst.Controls;
using AuthenticationClient.Platforms.MacCatalyst.Handlers;
using AuthenticationClient.Platforms.Services;
using AuthenticationClient.Services;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Authentication;
using AuthenticationClient.Views.Messages;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Settings;
using CommunityToolkit.Maui;
using Common.Helpers;
using Common.Services;
using InputKit.Handlers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Extensions.Logging;
using System.Globalization;
using Tokens.Services;

namespace AuthenticationClient;

public static class MauiProgram
{
    /// <summary>
    /// Culture name applied at the end of CreateMauiApp, whatever language the system uses.
    /// </summary>
    private const string SwedishCultureInfo = "sv-SE";

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("OpenSans-Bold.ttf", "OpenSansBold");
            })
            .ConfigureMauiHandlers(handlers =>
            {
                handlers.AddInputKitHandlers();
                // Every Entry in the app is rendered with the password entry handler, not only
                // password fields.
                handlers.AddHandler<Entry, PasswordEntryHandler>();

                // Only add custom renderer for Tab menu when running on OS major version 15 and later
                if (Foundation.NSProcessInfo.ProcessInfo.OperatingSystemVersion.Major >= 15)
                {
                    // On an OS with major version 14 or lower, this handler is skipped and Shell
                    // keeps its default handler.
                    handlers.AddHandler<Shell, CustomShellRenderer>();
                }

            });

        // The stream is disposed when CreateMauiApp returns; the Build call just below reads it
        // first. Keys in logconfiguration.json override same-named keys from this stream, because
        // later sources win. The file is required, so Build throws if it is missing.
        using var localConfigurationStream = LocalConfigurationService.GetConfigurationStream();
        var config = new ConfigurationBuilder()
                     .AddJsonStream(localConfigurationStream)
                     .AddJsonFile(Path.Combine("Configuration", "logconfiguration.json"), optional: false, reloadOnChange: true)
                     .Build();

        // Copies these values into the app's configuration, so services that read configuration
        // see the same keys.
        builder.Configuration.AddConfiguration(config);

        var logger = new LoggerConfiguration()
                     .ReadFrom.Configuration(config)
                     .CreateLogger();

        // dispose: false means the logging provider does not dispose the Serilog logger.
        builder.Logging.AddSerilog(logger, dispose: false);

        // Resolving the non-generic ILogger yields ILogger<App>, so injected loggers log under the
        // App category.
        builder.Services.AddSingleton<Microsoft.Extensions.Logging.ILogger>(arg => arg.GetRequiredService<ILogger<App>>());
        // Builds a separate, temporary service provider to get a logger before the app exists.
        // This instance is not the one the final provider creates at Build.
        var microsoftLogger = builder.Services.BuildServiceProvider().GetServices<Microsoft.Extensions.Logging.ILogger>().FirstOrDefault();
        LoggerHelper.Logger = microsoftLogger;

        // Uses the same logger as LoggerHelper; if it were null, null is passed on.
        InitializeStaticLogging(microsoftLogger);


        // Set statically rather than registered, so code reading PlatformHelper.Current gets the
        // Mac Catalyst implementation.
        PlatformHelper.Current = new Platforms.MacCatalyst.Helpers.PlatformHelper();

        microsoftLogger?.LogDebug("MauiProgram - Adding services to dependecy injection: Start");

        // Singletons: one shared instance per interface for the app's lifetime.
        builder.Services.AddSingleton<ISamplePlatformService, SamplePlatformService>();
        builder.Services.AddSingleton<ISampleSharedService, SampleSharedService>();
        builder.Services.AddSingleton<IPreferencesService, PreferencesService>();
        builder.Services.AddSingleton<ILocalConfigurationService, LocalConfigurationService>();
        builder.Services.AddSingleton<IConfigurationService, ConfigurationService>();
        builder.Services.AddSingleton<IEnrollmentService, EnrollmentService>();
        builder.Services.AddSingleton<IAuthenticationService, AuthenticationService>();
        builder.Services.AddSingleton<ITrayService, TrayService>();
        builder.Services.AddSingleton<IHttpClientHelper, HttpClientHelper>();
        builder.Services.AddSingleton<ICardManagementService, CardManagementService>();
        builder.Services.AddSingleton<ICertificateService, CertificateService>();
        builder.Services.AddSingleton<IMenuService, MenuService>();
        microsoftLogger?.LogDebug("MauiProgram - Adding services to dependecy injection: End");

        //ViewModels
        microsoftLogger?.LogDebug("MauiProgram - Adding viewModels to dependecy injection: Start");

        // View models are singletons while pages are transient, so each new page instance binds to
        // the same view model and its state survives navigation.
        builder.Services.AddSingleton<SampleViewModel>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<RegisterCardViewModel>();
        builder.Services.AddSingleton<AuthenticationViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<AboutJalvetorViewModel>();
        builder.Services.AddSingleton<ChangePin1ViewModel>();
        builder.Services.AddSingleton<UnblockPin1ViewModel>();
        builder.Services.AddSingleton<ShowMessagesViewModel>();
        builder.Services.AddSingleton<ActiveJalvetorViewModel>();
        microsoftLogger?.LogDebug("MauiProgram - Adding viewModels to dependecy injection: End");

        //Pages
        microsoftLogger?.LogDebug("MauiProgram - Adding pages to dependecy injection: Start");
        builder.Services.AddTransient<SamplePage>();
        builder.Services.AddTransient<MainPage>();
        builder.Services.AddTransient<RegisterCardPage>();
        builder.Services.AddTransient<RegisterCardProcessingPage>();
        builder.Services.AddTransient<AuthenticationPage>();
        builder.Services.AddTransient<AuthenticationProcessingPage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<AboutJalvetorPage>();
        builder.Services.AddTransient<ChangePin1Page>();
        builder.Services.AddTransient<ChangePin1ConfirmationPage>();
        builder.Services.AddTransient<UnblockPin1Page>();
        builder.Services.AddTransient<UnblockPin1ConfirmationPage>();
        builder.Services.AddTransient<ShowMessagesPage>();
        builder.Services.AddTransient<ActiveJalvetorPage>();

        microsoftLogger?.LogDebug("MauiProgram - Adding pages to dependecy injection: End");

        microsoftLogger?.LogDebug("MauiProgram - Current language: {languageCode}", Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
        // Only the thread running CreateMauiApp is switched; the language logged just above is the
        // one from before this change.
        var ci = new CultureInfo(SwedishCultureInfo);
        Thread.CurrentThread.CurrentCulture = ci;
        Thread.CurrentThread.CurrentUICulture = ci;
        microsoftLogger?.LogDebug("MauiProgram - Setting languages to Swedish");

        // Creates the final service provider from all registrations above; services added after
        // this line have no effect.
        return builder.Build();
    }

    /// <summary>
    /// Initializes logging for static methods within assembly.
    /// </summary>
    private static void InitializeStaticLogging(Microsoft.Extensions.Logging.ILogger? logger)
    {
        // Each static Logger property receives the same instance, including null.
        CertHelper.Logger = logger;
        CertificateHelper.Logger = logger;
        JwtHelper.Logger = logger;
        Common.Models.Api.CertificateStatusData.Logger = logger;
    }
}
