using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;

namespace Common.Services;

/// <summary>
/// Defines the interface for a service that manages device specific Fido2 authentication session request
/// </summary>
public interface IAuthenticationService
{
    // - - - - - - - - - - PHASE 1 - - - - - - - - - - 

    /// <summary>
    /// first phase for authenticate phase with credential ids
    /// </summary>
    Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(List<string> credentialIds, CancellationToken cancellationToken);

    /// <summary>
    /// first phase for authenticate phase with autostart token
    /// </summary>
    Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, string credentialId, CancellationToken cancellationToken);

    /// <summary>
    /// first phase for authenticate phase with autostart token and credential ids
    /// </summary>
    Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, List<string> credentialIds, CancellationToken cancellationToken);

    // - - - - - - - - - - PHASE 2 - - - - - - - - - -

    /// <summary>
    /// The second phase of authentication with a fetched Auth session
    /// </summary>
    /// <returns>Result of the authentication session</returns>
    Task<AuthenticationSessionResult> CompleteAuthRequestAsync(System.Security.Cryptography.X509Certificates.X509Certificate2 x509Certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken);

    // - - - - - - - - - -

    /// <summary>
    /// Communicate abort via uri-request
    /// </summary>
    /// <returns>True if successful</returns>
    Task<bool> CancelAuthRequestAsync();

    /// <summary>
    /// gets the extensions for the auth-Request session
    /// </summary>
    /// <returns> OobExtensionRequest[] with randomNumber and time limit</returns>
    OobExtensionRequest[] GetAuthSessionExtensions();

    /// <summary>
    /// Gets the transaction id
    /// </summary>
    /// <returns>transaction id</returns>
    string GetTransactionId();

    /// <summary>
    /// Gets the allowed credential ids of the auth request
    /// </summary>
    /// <returns>List of credentialId</returns>
    List<string> GetAuthRequestAllowedCredentialIds();
}
