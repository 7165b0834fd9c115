/*
 * Runs a certificate-backed FIDO2 sign-in against the server in two steps: a check for a pending
 * session, then completion or cancellation of that session. CheckPendingRequestsAsync maps the
 * server's status codes to an AuthenticationSessionResult. When a session exists, it keeps the
 * session's PublicKeyCredentialRequestOptions in an instance field. Completion, cancellation, the
 * extension list, the transaction id and the allowed credential ids all read that field, so a
 * check that returns SessionExists must come first. The static ApiHandler.CurrentTransactionId is
 * cleared at each check and then set from the session's correlationId extension.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;

using Microsoft.Extensions.Logging;

namespace Common.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private readonly IPreferencesService preferencesService;
        private readonly IHttpClientHelper httpClientHelper;
        private ILogger logger;
        /// <summary>
        /// Set only when a check returns SessionExists; failed checks leave the options from an
        /// earlier session in place, and until the first such check every reader sees null.
        /// </summary>
        private PublicKeyCredentialRequestOptions? credentialRequestOptions = null;

        public AuthenticationService(IHttpClientHelper httpClientHelper, IPreferencesService preferencesService, ILogger logger)
        {
            this.httpClientHelper = httpClientHelper;
            this.preferencesService = preferencesService;
            this.logger = logger;
        }

        /// <summary>
        /// Check pending authentication requests with supplied list of credential id's
        /// </summary>
        /// <param name="credentialIds">A list of credential id's</param>
        /// <param name="cancellationToken"></param>
        /// <returns>Session request status</returns>
        public async Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(List<string> credentialIds, CancellationToken cancellationToken)
        {
            // Uses an empty autostart token, so only the credential ids identify the pending
            // session.
            return await CheckPendingRequestsAsync(string.Empty, credentialIds, cancellationToken);
        }

        /// <summary>
        /// Check pending authentication requests with supplied credential id
        /// </summary>
        /// <param name="autostartToken"></param>
        /// <param name="credentialId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns>Session request status</returns>
        public async Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, string credentialId, CancellationToken cancellationToken)
        {
            // Wraps the single id in a one-element list so all three overloads share the same
            // checking logic.
            return await CheckPendingRequestsAsync(autostartToken, new List<string> { credentialId }, cancellationToken);
        }

        /// <summary>
        /// Check pending authentication requests with supplied list of credential id's
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="autostartToken"></param>
        /// <param name="credentialIds">A list of credential id's</param>
        /// <returns>Session request status</returns>
        public async Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, List<string> credentialIds, CancellationToken cancellationToken)
        {
            // Check for credentials
            if (credentialIds?.Count == 0)
            {
                // Only an empty list takes this path; a null list does not match the check and is
                // passed on to the server call.
                logger.LogError("Missing credentialIds, exiting ({eventAuthStart})", "Cert Auth Start");
                return new CheckPendingRequestsResult(AuthenticationSessionResult.MissingCredential);
            }

            logger.LogDebug("{eventAuthStart} : Checking for pending auth sessions", "Cert Auth Start");

            // Cleared before the server call so a transaction id from an earlier session is not
            // sent or kept when no new session is found; it is set again only on the SessionExists
            // path.
            ApiHandler.CurrentTransactionId = string.Empty;
            var api = new ApiAuthentication(httpClientHelper, logger);
            var serverResult = await api.CheckPendingRequestsAsync(credentialIds, autostartToken, cancellationToken);

            if (serverResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {

                if (serverResult.ApiStatus.HttpStatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // A 403 with this sub-status carries a string array from the server, which is
                    // copied into the result; any other 403 becomes ErrorOccurred.
                    if (serverResult.ApiStatus.SubStatusCode == ApiStatus.ApiSubStatusCode.MissingRegistrationForCredentials)
                    {
                        logger.LogDebug("Missing credential on server ({eventAuthStart})", "Cert Auth Start");
                        return new CheckPendingRequestsResult(AuthenticationSessionResult.MissingCredential, new List<string>(serverResult.ValueObject as string[]));
                    }

                    logger.LogDebug("Status not Success ({httpStatusCode}({subStatusCode}), returning Error ({eventAuthStart})", serverResult.ApiStatus.HttpStatusCode, serverResult.ApiStatus.SubStatusCode, "Cert Auth Start");

                    return new CheckPendingRequestsResult(AuthenticationSessionResult.ErrorOccurred);
                }
                else if (serverResult.ApiStatus.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // For 401 the server value is read as a flag: true means the credential is
                    // disabled (RevokedCredential), while false or null gives
                    // UnknownRevocationStatus.
                    if (serverResult.ValueObject != null && (bool)serverResult.ValueObject)
                    {
                        logger.LogDebug("Disabled credential on server ({eventAuthStart})", "Cert Auth Start");
                        return new CheckPendingRequestsResult(AuthenticationSessionResult.RevokedCredential);
                    }

                    logger.LogDebug("Credential has unknown revocation status on server ({eventAuthStart})", "Cert Auth Start");
                    return new CheckPendingRequestsResult(AuthenticationSessionResult.UnknownRevocationStatus);
                }
                else if (serverResult.ApiStatus.HttpStatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    logger.LogDebug("Conflict with credential on server ({eventAuthStart})", "Cert Auth Start");
                    return new CheckPendingRequestsResult(AuthenticationSessionResult.CredentialConflict);
                }

                logger.LogDebug("Status not Success, returning Error ({eventAuthStart})", "Cert Auth Start");
                return new CheckPendingRequestsResult(AuthenticationSessionResult.ErrorOccurred);
            }

            // A successful status with 204 means the server has no session, so the stored options
            // are left untouched.
            if (serverResult.ApiStatus.HttpStatusCode == System.Net.HttpStatusCode.NoContent)
            {
                logger.LogDebug("No active session, exiting ({eventAuthStart})", "Cert Auth Start");
                return new CheckPendingRequestsResult(AuthenticationSessionResult.NoSessionExists);
            }
            
            // If the value is not a PublicKeyCredentialRequestOptions the cast yields null, and
            // the later steps then run without options.
            credentialRequestOptions = serverResult.ValueObject as PublicKeyCredentialRequestOptions;
            // Must follow the assignment above, because the transaction id is read from the
            // extensions of the options just stored.
            SetTransactionId();

            logger.LogDebug("Session exists ({eventAuthStart})", "Cert Auth Start");
            return new CheckPendingRequestsResult(AuthenticationSessionResult.SessionExists);
        }

        /// <summary>
        /// Builds a signed credential from the stored options and the supplied certificate and
        /// signature helper, then posts it to the server through the private overload.
        /// </summary>
        public async Task<AuthenticationSessionResult> CompleteAuthRequestAsync(X509Certificate2? x509Certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken)
        {
            // The sign count handed to Fido2Helper is always zero here.
            uint signCount = 0;

            var authExtensions = GetAuthSessionExtensions();
            var api = new ApiAuthentication(httpClientHelper, logger);

            logger.LogDebug("GetPublicKeyCredentialAsync Perameters");
            logger.LogDebug("credentialRequestOptions: " + credentialRequestOptions?.ToString());
            logger.LogDebug("signatureHelper: " + signatureHelper?.ToString());
            logger.LogDebug("api.GetBaseUri(): " + api.GetBaseUri());
            logger.LogDebug("signCount: " + signCount.ToString());
            logger.LogDebug("x509Certificate: " + x509Certificate?.ToString());
            logger.LogDebug("authExtensions: " + authExtensions?.ToString());

            // The server's base URI is passed alongside the options, so the credential is built
            // for the same server the API calls go to.
            var publicKeyCredentialGet = await Fido2Helper.GetPublicKeyCredentialAsync(credentialRequestOptions, signatureHelper, api.GetBaseUri(), null, x509Certificate, signCount, authExtensions);
            return await CompleteAuthRequestAsync(api, publicKeyCredentialGet, cancellationToken);
        }

        /// <summary>
        /// Maps the server reply to a session result: 400 gives BadParameters, 401 gives
        /// RevokedCredential, any other failure gives CompleteFailed, and success gives
        /// SessionCompleted.
        /// </summary>
        private async Task<AuthenticationSessionResult> CompleteAuthRequestAsync(ApiAuthentication api, PublicKeyCredentialGet publicKeyCredentialGet, CancellationToken cancellationToken)
        {
            logger.LogDebug("Completing auth request ({eventAuthComplete})", "Cert Auth Complete");

            var serverResult = await api.CompleteAuthRequestAsync(publicKeyCredentialGet, cancellationToken);
            if (serverResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                if (serverResult.ApiStatus.HttpStatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    logger.LogDebug("Bad request on server ({eventAuthComplete})", "Cert Auth Complete");
                    return AuthenticationSessionResult.BadParameters;
                }
                else if (serverResult.ApiStatus.HttpStatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    logger.LogDebug("Disabled credential on server ({eventAuthComplete})", "Cert Auth Complete");
                    return AuthenticationSessionResult.RevokedCredential;
                }

                logger.LogDebug("Status not Success, returning Error ({eventAuthComplete})", "Cert Auth Complete");
                return AuthenticationSessionResult.CompleteFailed;
            }

            logger.LogDebug("Status Success, returning true ({eventAuthComplete})", "Cert Auth Complete");
            return AuthenticationSessionResult.SessionCompleted;
        }

        public async Task<bool> CancelAuthRequestAsync()
        {
            logger.LogDebug("Canceling auth request ({eventAuthCancel})", "Cert Auth Cancel");

            // Cancelling needs the stored challenge, so without options or with an empty challenge
            // it returns false and makes no server call.
            if (credentialRequestOptions == null || credentialRequestOptions?.Challenge?.Length == 0)
            {
                return false;
            }

            var api = new ApiAuthentication(httpClientHelper, logger);
            // The challenge, Base64Url-encoded, is what tells the server which session to cancel.
            var serverResult = await api.CancelAuthRequestAsync(Base64Helper.Base64UrlEncode(credentialRequestOptions?.Challenge));

            if (serverResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                logger.LogDebug("Status not Success, returning false ({eventAuthCancel})", "Cert Auth Cancel");
                return false;
            }

            logger.LogDebug("Status Success, returning true ({eventAuthCancel})", "Cert Auth Cancel");
            return true;
        }

        /// <summary>
        /// Build auth session extension requests that change will be specific to the login client type.
        /// </summary>
        /// <returns>Array of extension requests</returns>
        public OobExtensionRequest[] GetAuthSessionExtensions()
        {
            string? serializedExtensionValue;
            List<OobExtensionRequest> authExtensions = new();

            if (credentialRequestOptions == null || credentialRequestOptions.Extensions == null)
            {
                // Without options or extensions this returns a two-element array of nulls rather
                // than an empty one, which is why callers test each entry with ?. before reading
                // it.
                return new OobExtensionRequest[2];
            }

            // Each extension value is Base64Url-decoded, read as UTF-8 JSON and parsed into its
            // request type; an empty or missing value adds nothing.
            credentialRequestOptions.Extensions.TryGetValue("oobauth", out serializedExtensionValue);
            if (!string.IsNullOrEmpty(serializedExtensionValue))
            {
                var dataBytes = Base64Helper.Base64UrlDecode(serializedExtensionValue);
                authExtensions.Add(OobAuthExtensionRequest.FromJson(Encoding.UTF8.GetString(dataBytes)));
            }

            credentialRequestOptions.Extensions.TryGetValue("oobsign", out serializedExtensionValue);
            if (!string.IsNullOrEmpty(serializedExtensionValue))
            {
                var dataBytes = Base64Helper.Base64UrlDecode(serializedExtensionValue);
                authExtensions.Add(OobSignExtensionRequest.FromJson(Encoding.UTF8.GetString(dataBytes)));
            }

            // A null placeholder keeps the correlation id out of the first slot when neither
            // oobauth nor oobsign is present; with only correlationId "abc" the result is [null,
            // correlation request "abc"], and with all three keys it has three entries.
            if (authExtensions.Count == 0)
            {
                authExtensions.Add(null);
            }

            credentialRequestOptions.Extensions.TryGetValue("correlationId", out serializedExtensionValue);
            if (!string.IsNullOrEmpty(serializedExtensionValue))
            {
                // Unlike the two entries above, the correlation id is stored as given, without
                // decoding.
                authExtensions.Add(new OobAuthCorrelationIdRequest(serializedExtensionValue));
            }

            return authExtensions.ToArray();
        }

        /// <summary>
        /// Rebuilds and decodes the whole extension list on each call and copies the first
        /// correlation id into the static ApiHandler.CurrentTransactionId; when none is found, the
        /// value cleared at the start of the check stays empty.
        /// </summary>
        private void SetTransactionId()
        {
            foreach (var e in GetAuthSessionExtensions())
            {
                if (e?.ExtensionKeyName == "correlationId")
                {
                    ApiHandler.CurrentTransactionId = (e as OobAuthCorrelationIdRequest)?.CorrelationId ?? string.Empty;
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Runs the same search as SetTransactionId but only returns the id, leaving the static
        /// transaction id unchanged; it returns an empty string when there is no session or no
        /// correlationId.
        /// </summary>
        public string GetTransactionId()
        {
            foreach (var e in GetAuthSessionExtensions())
            {
                if (e?.ExtensionKeyName == "correlationId")
                {
                    return (e as OobAuthCorrelationIdRequest)?.CorrelationId ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get authentication requests allowed credential id's
        /// </summary>
        /// <returns>List of encoded credential id's, empty if none</returns>
        public List<string> GetAuthRequestAllowedCredentialIds()
        {
            // An empty list is returned, never null, when there are no options or no allowed
            // credentials.
            List<string> credentialIds = new List<string>();

            if (credentialRequestOptions == null ||
                credentialRequestOptions.AllowCredentials == null ||
                credentialRequestOptions.AllowCredentials.Count == 0)
            {
                return credentialIds;
            }

            foreach (var allowedCredential in credentialRequestOptions.AllowCredentials)
            {
                if (allowedCredential.Id != null)
                {
                    // Ids are encoded with Base64Encode, not the Base64UrlEncode used for the
                    // cancel challenge, and entries with a null id are skipped.
                    credentialIds.Add(Base64Helper.Base64Encode(allowedCredential.Id));
                }
            }

            return credentialIds;
        }
    }
}
