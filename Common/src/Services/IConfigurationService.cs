using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Models.Api;

namespace Common.Services;

/// <summary>
/// Defines a service for retrieving configuration and message data from the backend
/// </summary>
/// <remarks>The <see cref="IConfigurationService"/> interface provides methods to interact with configuration
/// and message endpoints, allowing clients to fetch application-specific settings and user messages. Implementations of
/// this interface are expected to handle the retrieval and validation of this data in a secure and reliable
/// manner</remarks>
public interface IConfigurationService
{
    /// <summary>
    /// Clears the trust list with no return value and no async work, so a caller cannot tell
    /// whether anything was removed. IPreferencesService.RemoveTrustedServers returns a bool for
    /// that, so callers that need the outcome have to go through that member instead.
    /// </summary>
    void ClearTrustList();

    /// <summary>
    /// Retrieves version information from check-version endpoint
    /// </summary>
    /// <returns>An object containing version details if the request is successful; otherwise, null</returns>
    Task<CheckVersionResult> CheckVersionInfoAsync();

    /// <summary>
    /// Retrieves the application configuration settings from the backend endpoint
    /// </summary>
    /// <returns>A <see cref="GetConfigurationResult"/> object containing the application configuration settings</returns>
    Task<GetConfigurationResult> GetConfigurationAsync();

    /// <summary>
    /// Retrieves a collection of messages intended for display in the application
    /// </summary>
    /// <remarks>The method filters out messages that are marked as deleted or have an expiration date in
    /// the past. Each message in the returned collection is validated by checking its timestamp and JWT signature to
    /// ensure integrity</remarks>
    /// <returns>A collection of <see cref="UserMessage"/> objects representing the retrieved messages. The collection will be
    /// empty if no messages are available, the request fails, or no valid messages meet the retrieval criteria</returns>
    Task<List<UserMessage>> GetMessagesAsync();

    /// <summary>
    /// Validates a client-hashed PIN code against the backend endpoint
    /// </summary>
    /// <param name="pinClientHashed">Client-hashed PIN</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns><see cref="CheckPinCodeResult"/></returns>
    Task<CheckPinCodeResult> CheckPinCodeAsync(string pinClientHashed, CancellationToken cancellationToken);

    /// <summary>
    /// Updates the PIN code at the backend using client-hashed values
    /// </summary>
    /// <param name="pinClientHashed">Current client-hashed PIN</param>
    /// <param name="newPinClientHashed">New client-hashed PIN</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns><see cref="UpdatePinCodeResult"/></returns>
    Task<UpdatePinCodeResult> UpdatePinCodeAsync(string pinClientHashed, string newPinClientHashed, CancellationToken cancellationToken);

    /// <summary>
    /// Switches biometric login by updating biometrics auth secret at the backend
    /// </summary>
    /// <param name="pinClientHashed">Client-hashed PIN</param>
    /// <param name="pinServerHashed">Server-hashed PIN</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful; otherwise false</returns>
    Task<bool> UpdateBiometricAuthSecretAsync(string pinClientHashed, string pinServerHashed, CancellationToken cancellationToken);
}
