/*
 * Checks with the configuration API whether the running app version is accepted, fetches the
 * signed configuration and fetches user messages, all against the authentication base URL from
 * local configuration. Each call builds a fresh ApiConfiguration and turns any non-success status
 * into an error result. Configuration retrieval sends the stored configuration hash. A non-empty
 * configuration payload is validated as a JWT against the signer certificates from local
 * configuration, and its values are written to preferences together. Afterwards the trusted
 * certificates held in preferences are handed to the shared HTTP helper as its SSL trust list, so
 * later requests through that helper use them.
 */
using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Common.Services
{
    /// <summary>
    /// ConfigurationService class
    /// contains all functions for version checking, configuration retrieval and message obtainment
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private const char TrailingSlash = '/';
        private const string DevTestVersionNumber = "0.0.0";
        /// <summary>
        /// Supplies the authentication base URL for every API call here and the signer certificates
        /// used to validate the configuration JWT.
        /// </summary>
        private readonly ILocalConfigurationService localConfigurationService;
        private readonly IPreferencesService preferencesService;
        private readonly IHttpClientHelper httpClientHelper;
        private readonly ILogger logger;

        public ConfigurationService(IHttpClientHelper httpClientHelper, IPreferencesService prefService, ILocalConfigurationService localConfigurationService, ILogger logger)
        {
            this.httpClientHelper = httpClientHelper;
            preferencesService = prefService;
            this.localConfigurationService = localConfigurationService;
            this.logger = logger;
        }
        /// <summary>
        /// Delegates to the shared HTTP helper, so every component using that helper loses the
        /// trust list set by GetConfigurationAsync until it runs again.
        /// </summary>
        public void ClearTrustList()
        {
            httpClientHelper.ClearSslTrustList();
        }
        /// <summary>
        /// Sends the OS name and device idiom in upper case, together with the OS version, the app
        /// version from VersionTracking and the device model. Any non-success status gives
        /// ErrorOccurred without inspecting the reply.
        /// </summary>
        public async Task<CheckVersionResult> CheckVersionInfoAsync()
        {
            var os = PlatformHelper.OSName.ToUpper();
            var os_version = PlatformHelper.OSVersion;
            var app_version = VersionTracking.CurrentVersion; 
            var platform = DeviceInfo.Idiom.ToString().ToUpper();
            var device = DeviceInfo.Model;
            
            logger.LogDebug("Checking version");
            var api = new ApiConfiguration(httpClientHelper, logger, localConfigurationService.AuthenticationBaseUrl);
            var resultObj = await api.CheckVersionInfo(app_version, os_version, os, platform, device);
            if(resultObj.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                logger.LogDebug("Status not Success, returning AppVersionNotOK (HTTP {code})",resultObj.ApiStatus.HttpStatusCode);
                return new CheckVersionResult(CheckVersionResultCode.ErrorOccurred);
            }
            // The "as" cast yields null when the value object is not a VersionCheckResponse, and
            // that null is passed to the constructor unchanged.
            var result = new CheckVersionResult(resultObj.ValueObject as VersionCheckResponse);
            logger.LogDebug("Version checked, result = {result}", JsonSerializer.Serialize(value: result));
            return result;
        }
        /// <summary>
        /// Outcomes are GetNotOk for an empty reply, ConfigurationUnchanged for an empty config
        /// string, ErrorOccurred for a failed call or a failed signature check, and ValidateOk or
        /// ValidateNotOk depending on whether all preference writes succeeded.
        /// </summary>
        public async Task<GetConfigurationResult> GetConfigurationAsync()
        {
            // The stored hash lets the server answer with an empty config string when nothing has
            // changed since the last retrieval.
            var hash = await preferencesService.GetConfigurationHashAsync();
            GetConfigurationResult result = new GetConfigurationResult();
            
            logger.LogDebug("Retrieving configuration");
            var api = new ApiConfiguration(httpClientHelper, logger, localConfigurationService.AuthenticationBaseUrl);
            var resultObj = await api.GetConfiguration(hash);

            if (resultObj.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                logger.LogDebug("Status not Success, returning false");
                result.ResultCode = GetConfigurationResultCode.ErrorOccurred;
                return result;
            }

            // A successful call whose value object is missing or of another type ends as GetNotOk.
            ConfigurationContainer? configContainer = resultObj.ValueObject as ConfigurationContainer;
            if (configContainer == null)
            {
                result.ResultCode = GetConfigurationResultCode.GetNotOk;
            }
            else if (!string.IsNullOrEmpty(configContainer.config))
            {
                // server configuration is different from our hashed version
                List<X509Certificate2> certificates = new List<X509Certificate2>();
                // Each signer string is parsed into a certificate, and ValidateConfigJwt checks
                // the payload against this list. A null result means validation failed and leads
                // to ErrorOccurred.
                foreach (string item in localConfigurationService.ConfigurationSigners)
                {
                    certificates.Add(CertificateHelper.GetCertificateFromString(item));
                }
                var jwt = JwtHelper.ValidateConfigJwt(configContainer.config, certificates);
                if (jwt != null)
                {
                    var configValues = JwtHelper.GetConfigValues(jwt);
                    if (configValues != null)
                    {
                        // If GetConfigValues returns null, no branch below sets ResultCode, so it
                        // keeps the value given by the GetConfigurationResult constructor.
                        List<Task<bool>> tasks = new List<Task<bool>>();
                        tasks.Add(preferencesService.SetPinCodeLengthsAsync((configValues.MinPinLength, configValues.MaxPinLength)));
                        tasks.Add(preferencesService.SetTrustedCertificatesAsync(configValues.Trusted));
                        // The container hash is the value sent on the next call, which is separate
                        // from the ConfigurationHash inside the JWT that is stored as the
                        // signature.
                        tasks.Add(preferencesService.SetConfigurationHashAsync(configContainer.hash));
                        tasks.Add(preferencesService.SetCertExpirationNoticeAsync(configValues.CertExpirationNotice));
                        tasks.Add(preferencesService.SetConfigSignatureAsync(configValues.ConfigurationHash));
                        tasks.Add(preferencesService.SetConfigurationExpirationTimespanAsync(configValues.ConfigurationExpirationTimespan));
                        // Records local time, not UTC, as the moment of retrieval.
                        tasks.Add(preferencesService.SetConfigurationLastRetrievalDatetimeAsync(DateTime.Now));
                        // Make sure we don't keep old trusted servers
                        preferencesService.RemoveTrustedServers();
                        // All seven writes are awaited together. A single false, for example from
                        // the pin length write, turns the outcome into ValidateNotOk even though
                        // the other values were stored.
                        if ((await Task.WhenAll(tasks)).All(x=>x == true))
                        {
                            result.ResultCode =GetConfigurationResultCode.ValidateOk;
                        }
                        else
                        {
                            result.ResultCode = GetConfigurationResultCode.ValidateNotOk;
                        }
                    }
                }
                else
                {
                    result.ResultCode = GetConfigurationResultCode.ErrorOccurred;
                }
            }
            else
            {
                // server configuration is the same as our hashed version
                result.ResultCode = GetConfigurationResultCode.ConfigurationUnchanged;
            }
            // Runs for every outcome, including errors, so a trust list stored by an earlier
            // successful retrieval is still applied when this retrieval fails. A null or empty
            // list leaves the helper's current trust list as it is.
            var trustedServers = await preferencesService.GetTrustedCertificatesAsync();
            if(trustedServers != null && trustedServers.Count>0)
            {
                // Update HttpClientHelper with new trusted servers
                httpClientHelper.SetSslTrustList(trustedServers);
            }
            // always save server url, in case of switch between local/uitest/test/qa/prod urls
            ApiHandler.NationalAuthenticationServerUrl = localConfigurationService.AuthenticationBaseUrl;
            logger.LogDebug("Config saved & activated (result={result})", result.ResultCode);

            return result;
        }
        /// <summary>
        /// Returns null both when the call fails and when the value object is not a List of
        /// UserMessage, which lets callers tell these cases apart from a successful reply with no
        /// messages.
        /// </summary>
        public async Task<List<UserMessage>?> GetMessagesAsync()
        {
            logger.LogDebug("Retrieving messages");
            var os = PlatformHelper.OSName.ToUpper();
            var api = new ApiConfiguration(httpClientHelper, logger, localConfigurationService.AuthenticationBaseUrl);
            var resultObj = await api.GetMessages(os);
            if (resultObj.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                logger.LogDebug("Status not Success, returning null");
                return null;
            }
            var reply = resultObj.ValueObject as List<UserMessage>;
            // Logs the literal text "null" when the reply is missing, so the log shows that case
            // apart from a count of zero.
            logger.LogDebug("# of messages retrieved: {number}", reply!=null?reply.Count.ToString():"null");
            return reply;
        }
        public async Task<CheckPinCodeResult> CheckPinCodeAsync(string pinClientHashed, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<UpdatePinCodeResult> UpdatePinCodeAsync(string pinClientHashed, string newPinClientHashed, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }

        public async Task<bool> UpdateBiometricAuthSecretAsync(string pinClientHashed, string pinServerHashed, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Method not implemented for desktop platforms");
        }
    }
}
