/*
 * Declares the per-environment local settings the services read: base URLs for authentication and
 * card management, PKCS#11 library paths, configuration signer certificates, Jalvetor links and
 * feature switches. The static names list the supported environments, and
 * SwitchActiveEnvironmentSettings takes one of these names and reports success as a bool.
 */
namespace Common.Services
{
    /// <summary>
    /// ILocalConfigurationService interface
    ///  contains constants used by some configuration service methods
    /// </summary>
    public interface ILocalConfigurationService
    {
        static readonly string EnvironmentNameLocal = "local";
        static readonly string EnvironmentNameDevelopment = "development";
        static readonly string EnvironmentNameUitest = "uitest";
        static readonly string EnvironmentNameTest = "test";
        static readonly string EnvironmentNameQa = "qa";
        static readonly string EnvironmentNameProduction = "production";

        bool MinimizeOnClose { get; }
        List<string> Pkcs11LibraryPaths { get; }
        List<string> TokenImplementations { get; }
        /// <summary>
        /// ConfigurationService uses this for each API call and copies it to
        /// ApiHandler.NationalAuthenticationServerUrl after every configuration retrieval.
        /// </summary>
        string AuthenticationBaseUrl { get; }
        string CardMgmtBaseUrl { get; }
        string RegistrySubKey { get; }
        /// <summary>
        /// Each entry is parsed by CertificateHelper.GetCertificateFromString, and the resulting
        /// certificates validate the configuration JWT.
        /// </summary>
        List<string> ConfigurationSigners { get; }
        string JalvetorTestUrl { get; }
        string JalvetorPortalUrl { get; }
        string JalvetorMyPagesUrl { get; }
        string JalvetorUserGuideUrl { get; }
        string JalvetorLicenseUrl { get; }
        string JalvetorInfoPinLockedUrl { get; }
        bool EnableCardMgmt { get; }
        bool Use64BitCKULong { get; }
        string ExtensionsOverride { get; }
        bool UseConfigurationFile { get; }
        string ConfigurationName { get; }
        bool SwitchActiveEnvironmentSettings(string environmentName);
    }
}
