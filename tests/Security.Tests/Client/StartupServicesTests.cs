/*
 * Checks the start-up calls of IConfigurationService and ICertificateService against the server
 * the app is configured for. Two cases build ConfigurationService by hand: one whose local
 * configuration points at a port nothing listens on, and one fed through FakeHttpClientHelper with
 * a configuration signed by an unlisted certificate. Tests that need a fresh download first clear
 * the stored configuration hash. The first test shows that a call made while the hash matches
 * reports the configuration as unchanged.
 */
using Common.Api;
using Common.Models;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;

namespace Security.Tests.Client;

/// <summary>
/// The start-up jobs through the services as MauiProgram joins them, against the server stand-in.
/// </summary>
public class StartupServicesTests
{
    [Fact]
    public async Task ConfigurationIsStoredThenReportedUnchanged()
    {
        var preferences = TestApp.Get<IPreferencesService>();
        var configuration = TestApp.Get<IConfigurationService>();
        // The empty hash forces a full download. The lengths are first seeded as (4, 12), so
        // reading (6, 8) afterwards shows they came from the downloaded configuration.
        await preferences.SetConfigurationHashAsync(string.Empty);
        await preferences.SetPinCodeLengthsAsync((4, 12));

        var first = await configuration.GetConfigurationAsync();
        // The hash stored by the first call makes the second call report ConfigurationUnchanged.
        var second = await configuration.GetConfigurationAsync();

        Assert.Equal(GetConfigurationResultCode.ValidateOk, first.ResultCode);
        Assert.Equal(((ushort)6, (ushort)8), await preferences.GetPinCodeLengthsAsync());
        Assert.NotEmpty(await preferences.GetConfigurationHashAsync());
        Assert.Equal(GetConfigurationResultCode.ConfigurationUnchanged, second.ResultCode);
        // After the download, ApiHandler's static national server URL must point at the local
        // server.
        Assert.Equal("http://127.0.0.1:5123", ApiHandler.NationalAuthenticationServerUrl);
    }

    [Fact]
    public async Task VersionIsAllowed()
    {
        var result = await TestApp.Get<IConfigurationService>().CheckVersionInfoAsync();
        Assert.Equal(CheckVersionResultCode.CheckVersionSucceeded, result.ResultCode);
        Assert.True(result.AllowAppVersion && result.AllowOsVersion);
    }

    [Fact]
    public async Task MessagesAreFetched()
    {
        var messages = await TestApp.Get<IConfigurationService>().GetMessagesAsync();
        Assert.Contains(messages, m => m.Title == "Välkommen" && !string.IsNullOrEmpty(m.Message));
    }

    [Fact]
    public async Task CardCertificatesAreAcceptedAndForeignOnesInvalid()
    {
        // Configuration is fetched first, as at start-up, before the revocation check.
        await TestApp.Get<IConfigurationService>().GetConfigurationAsync();
        var certificates = Tokens.TokenManagerTests.Card().GetCertificates(PinType.Authentication);
        var foreign = TestSupport.CreateCertificate();

        // Returned statuses are keyed by lower-case thumbprint. The card's certificates must come
        // back Accepted at level 3, and the self-made certificate must come back Invalid.
        var statuses = await TestApp.Get<ICertificateService>().CheckRevocationStatusAsync(certificates.Append(foreign).ToList());

        Assert.All(certificates, c =>
        {
            Assert.Equal(CredentialStatus.Accepted, statuses[c.Thumbprint.ToLower()].RevocationStatus!.Status);
            Assert.Equal(LevelOfAssuranceType.Level3, statuses[c.Thumbprint.ToLower()].LevelOfAssurance);
        });
        Assert.Equal(CredentialStatus.Invalid, statuses[foreign.Thumbprint.ToLower()].RevocationStatus!.Status);
    }

    [Fact]
    public async Task ServerDownGivesTheConnectReason()
    {
        // Only the base URL differs from the app's own configuration, so the call fails at
        // connecting. GetExceptionReason must then classify that failure as ServerConnectError.
        var local = new DownServerConfiguration(TestApp.Get<ILocalConfigurationService>());
        var service = new ConfigurationService(TestApp.Get<global::Common.Helpers.IHttpClientHelper>(), TestApp.Get<IPreferencesService>(), local, TestApp.Get<ILogger>());

        var ex = await Assert.ThrowsAnyAsync<Exception>(service.CheckVersionInfoAsync);

        var reason = ApiHandler.GetExceptionReason(ex);
        Assert.Equal(ApiHandler.ApiExceptionReason.ServerConnectError, reason.reason);
    }

    [Fact]
    public async Task ConfigurationFromAnUnlistedSignerIsRefused()
    {
        var preferences = TestApp.Get<IPreferencesService>();
        await preferences.SetConfigurationHashAsync(string.Empty);
        // The configuration JWT is signed by a certificate not among the configured signers and
        // asks for PIN lengths (4, 4). The body wraps it in the config and hash fields.
        var token = new JwtSecurityToken(new JwtHeader(new X509SigningCredentials(TestSupport.CreateCertificate("CN=Someone Else"))), new JwtPayload { { "MinPinLength", 4 }, { "MaxPinLength", 4 } });
        var body = $$"""{"config":"{{new JwtSecurityTokenHandler().WriteToken(token)}}","hash":"other"}""";
        var http = new FakeHttpClientHelper(_ => FakeHttpClientHelper.Json(HttpStatusCode.OK, body));
        var service = new ConfigurationService(http, preferences, TestApp.Get<ILocalConfigurationService>(), TestApp.Get<ILogger>());

        var result = await service.GetConfigurationAsync();

        // A refused signer must yield ErrorOccurred and must not store the lengths from the
        // refused configuration.
        Assert.Equal(GetConfigurationResultCode.ErrorOccurred, result.ResultCode);
        Assert.NotEqual(((ushort)4, (ushort)4), await preferences.GetPinCodeLengthsAsync());
    }

    /// <summary>The app's local configuration, with the server moved to a port where none listens.</summary>
    private class DownServerConfiguration(ILocalConfigurationService local) : ILocalConfigurationService
    {
        /// <summary>
        /// Port 1 on the loopback address, so connections there fail. Every other member forwards
        /// to the wrapped configuration.
        /// </summary>
        public string AuthenticationBaseUrl => "http://127.0.0.1:1";
        public bool MinimizeOnClose => local.MinimizeOnClose;
        public List<string> Pkcs11LibraryPaths => local.Pkcs11LibraryPaths;
        public List<string> TokenImplementations => local.TokenImplementations;
        public string CardMgmtBaseUrl => local.CardMgmtBaseUrl;
        public string RegistrySubKey => local.RegistrySubKey;
        public List<string> ConfigurationSigners => local.ConfigurationSigners;
        public string JalvetorTestUrl => local.JalvetorTestUrl;
        public string JalvetorPortalUrl => local.JalvetorPortalUrl;
        public string JalvetorMyPagesUrl => local.JalvetorMyPagesUrl;
        public string JalvetorUserGuideUrl => local.JalvetorUserGuideUrl;
        public string JalvetorLicenseUrl => local.JalvetorLicenseUrl;
        public string JalvetorInfoPinLockedUrl => local.JalvetorInfoPinLockedUrl;
        public bool EnableCardMgmt => local.EnableCardMgmt;
        public bool Use64BitCKULong => local.Use64BitCKULong;
        public string ExtensionsOverride => local.ExtensionsOverride;
        public bool UseConfigurationFile => local.UseConfigurationFile;
        public string ConfigurationName => local.ConfigurationName;
        public bool SwitchActiveEnvironmentSettings(string environmentName) => local.SwitchActiveEnvironmentSettings(environmentName);
    }
}
