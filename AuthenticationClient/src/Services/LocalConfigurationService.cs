/*
 * Reads the app's settings from the LocalConfiguration section of the given configuration. Card
 * and window settings come straight from that section, while server and page addresses come from
 * the active environment's subsection under Environments. The constructor first selects the
 * environment named by ConfigurationName, then, when the preferences hold a name, tries to switch
 * to it. An unknown stored name leaves the first choice in place. Every property reads the
 * configuration anew on each access, so a switch changes the environment values at once.
 */
using System.Reflection;
using Common.Services;
using Microsoft.Extensions.Configuration;

namespace AuthenticationClient.Services;

/// <summary>
/// The configuration shipped with the app (Configuration/localconfiguration.json, embedded): the
/// card settings, and per environment the server and the addresses the app opens. The active
/// environment is the one last switched to (kept in the preferences), else the file's own.
/// </summary>
public class LocalConfigurationService : ILocalConfigurationService
{
    private const string ConfigurationResourceName = "localconfiguration.json";
    private const string SectionName = "LocalConfiguration";
    private const string EnvironmentsSectionName = "Environments";

    private readonly IConfigurationSection settings;
    private IConfigurationSection environment;

    public LocalConfigurationService(IConfiguration configuration, IPreferencesService preferencesService)
    {
        settings = configuration.GetSection(SectionName);
        ConfigurationName = settings[nameof(ConfigurationName)]!;
        environment = settings.GetSection(EnvironmentsSectionName).GetSection(ConfigurationName);
        // The stored preference is read synchronously by waiting on the task, since a constructor
        // cannot await.
        var storedEnvironment = preferencesService.GetActiveEnvironmentAsync().GetAwaiter().GetResult();
        if (!string.IsNullOrEmpty(storedEnvironment))
        {
            SwitchActiveEnvironmentSettings(storedEnvironment);
        }
    }

    /// <summary>The configuration file as shipped inside the app.</summary>
    public static Stream GetConfigurationStream()
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(ConfigurationResourceName)!;
    }

    /// <summary>
    /// GetValue&lt;bool&gt; yields false when a key is absent. Missing lists come back empty and
    /// missing strings as empty text.
    /// </summary>
    public bool MinimizeOnClose => settings.GetValue<bool>(nameof(MinimizeOnClose));
    public List<string> Pkcs11LibraryPaths => settings.GetSection(nameof(Pkcs11LibraryPaths)).Get<List<string>>() ?? new();
    public List<string> TokenImplementations => settings.GetSection(nameof(TokenImplementations)).Get<List<string>>() ?? new();
    public bool EnableCardMgmt => settings.GetValue<bool>(nameof(EnableCardMgmt));
    public bool Use64BitCKULong => settings.GetValue<bool>(nameof(Use64BitCKULong));
    public string ExtensionsOverride => settings[nameof(ExtensionsOverride)] ?? string.Empty;
    public bool UseConfigurationFile => settings.GetValue<bool>(nameof(UseConfigurationFile));
    public string RegistrySubKey => settings[nameof(RegistrySubKey)] ?? string.Empty;

    public string ConfigurationName { get; private set; }
    /// <summary>
    /// These read the current environment section, which SwitchActiveEnvironmentSettings replaces.
    /// </summary>
    public string AuthenticationBaseUrl => environment[nameof(AuthenticationBaseUrl)] ?? string.Empty;
    public string CardMgmtBaseUrl => environment[nameof(CardMgmtBaseUrl)] ?? string.Empty;
    public List<string> ConfigurationSigners => environment.GetSection(nameof(ConfigurationSigners)).Get<List<string>>() ?? new();
    public string JalvetorTestUrl => environment[nameof(JalvetorTestUrl)] ?? string.Empty;
    public string JalvetorPortalUrl => environment[nameof(JalvetorPortalUrl)] ?? string.Empty;
    public string JalvetorMyPagesUrl => environment[nameof(JalvetorMyPagesUrl)] ?? string.Empty;
    public string JalvetorUserGuideUrl => environment[nameof(JalvetorUserGuideUrl)] ?? string.Empty;
    public string JalvetorLicenseUrl => environment[nameof(JalvetorLicenseUrl)] ?? string.Empty;
    public string JalvetorInfoPinLockedUrl => environment[nameof(JalvetorInfoPinLockedUrl)] ?? string.Empty;

    /// <summary>
    /// Makes the named environment the active one; false, and nothing changed, when the
    /// configuration has no such environment.
    /// </summary>
    public bool SwitchActiveEnvironmentSettings(string environmentName)
    {
        var section = settings.GetSection(EnvironmentsSectionName).GetSection(environmentName);
        // Exists is false for a name with neither a value nor children. For example, switching to
        // an environment not listed under Environments returns false and keeps the previous
        // section and ConfigurationName.
        if (!section.Exists())
        {
            return false;
        }
        environment = section;
        ConfigurationName = environmentName;
        return true;
    }
}
