using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services;

/// <summary>
/// Provides an abstraction for storing, retrieving, and managing application preferences and related data
/// </summary>
/// <remarks>The <see cref="IPreferencesService"/> interface defines methods for securely handling certificates,
/// configuration hashes, and other application-specific preferences. It supports operations such as initializing
/// preferences, storing and retrieving certificates, managing credentials, and maintaining security-related data such as
/// PINs and hidden message hashes. Implementations are expected to ensure that all data is stored and accessed securely,
/// using platform-appropriate mechanisms for sensitive information</remarks>
public interface IPreferencesService
{
    /// <summary>
    /// Initializes local storage
    /// </summary>
    /// <remarks>This method writes a secret for the database and ensures the database is ready for use
    /// By checking the certificate and client secret is set</remarks>
    Task InitAsync();

    /// <summary>
    /// Stores a certificate securely
    /// </summary>
    /// <remarks>Ensures existing certificate is removed from local storage</remarks>
    /// <param name="certificate">Certificate to store</param>
    /// <param name="signCount">Signature count</param>
    /// <returns>True when stored</returns>
    Task<bool> StoreCertificateAsync(string certificate, uint signCount = 0u);

    /// <summary>
    /// Gets the stored certificate
    /// </summary>
    /// <returns>Certificate or null if not found</returns>
    Task<string> RetrieveCertificateAsync();

    /// <summary>
    /// Removes the stored certificate
    /// </summary>
    /// <returns>True if removal was successful</returns>
    Task<bool> RemoveCertificateAsync(bool keepKeyPair = false);

    /// <summary>
    /// Stores the metadata for a certificate in the preferences service
    /// </summary>
    /// <param name="metaData">The <see cref="CertMetaData"/> object containing the metadata to be stored</param>
    /// <returns>True if store was successful.</returns>
    Task<bool> StoreCertMetaData(CertMetaData metaData);

    /// <summary>
    /// Retrieves CertMetaData object
    /// </summary>
    /// <returns>CertMetaData object</returns>
    Task<CertMetaData> GetCertMetaDataAsync();

    /// <summary>
    /// Gets the credential id
    /// </summary>
    /// <returns>Credential id</returns>
    Task<string> GetCredentialIdAsync();

    /// <summary>
    /// Gets the next signature count for the credential
    /// </summary>
    /// <returns>Next signature count</returns>
    Task<uint> GetCredentialNextSignatureCount();

    /// <summary>
    /// Gets the stored configuration hash value
    /// </summary>
    /// <returns>Configuration hash value</returns>
    Task<string> GetConfigurationHashAsync();

    /// <summary>
    /// Sets the stored configuration hash value
    /// </summary>
    /// <param name="hashValue">Configuration hash value</param>
    /// <returns>True if update was successful</returns>
    Task<bool> SetConfigurationHashAsync(string hashValue);

    /// <summary>
    /// Gets the PIN code lengths
    /// </summary>
    /// <returns>PIN code lengths</returns>
    Task<(ushort MinPinLength, ushort MaxPinLength)> GetPinCodeLengthsAsync();

    /// <summary>
    /// Stores the PIN code lengths
    /// </summary>
    /// <param name="pinCodeValues">PIN code lengths</param>
    Task<bool> SetPinCodeLengthsAsync((ushort MinPinLength, ushort MaxPinLength) pinCodeValues);

    /// <summary>
    /// Removes the trusted server certificates
    /// </summary>
    /// <returns>True if the current list of certificates was successfully cleared.</returns>
    bool RemoveTrustedServers();

    /// <summary>
    /// Gets the list of base64 encoded trusted certificates
    /// </summary>
    /// <returns>List of base64 encoded trusted certificates.</returns>
    Task<List<string>> GetTrustedCertificatesAsync();

    /// <summary>
    /// Sets the list of base64 encoded trusted certificates
    /// </summary>
    /// <param name="certs">List of base64 encoded trusted certificates</param>
    /// <returns>True if storage was successful.</returns>
    Task<bool> SetTrustedCertificatesAsync(List<string> certs);

    /// <summary>
    /// Returns the time when the user needs to be shown the warning about the upcoming auth certificate expiration
    /// </summary>
    /// <returns>Expiration notice as TimeSpan</returns>
    Task<TimeSpan> GetCertExpirationNoticeAsync();

    /// <summary>
    /// Sets the time when the user needs to be shown the warning about the upcoming auth certificate expiration
    /// </summary>
    /// <param name="value">Expiration notice formatted as string</param>
    /// <returns>True if update was successful.</returns>
    Task<bool> SetCertExpirationNoticeAsync(string value);

    /// <summary>
    /// Retrieves the base64 encoded, signed payload of the RP Request
    /// </summary>
    /// <returns>Base64 encoded RP Request from last successfull update.</returns>
    Task<string> GetConfigSignatureAsync();

    /// <summary>
    /// Stores the base64 encoded, signed payload of the RP Request.
    /// </summary>
    /// <param name="signature">base64 encoded RP Request</param>
    /// <returns>True if update was successful.</returns>
    Task<bool> SetConfigSignatureAsync(string signature);

    /// <summary>
    /// Gets the time span for how often the application configuration should be downloaded
    /// </summary>
    /// <returns>Time span between configuration download.</returns>
    Task<TimeSpan> GetConfigurationExpirationTimespanAsync();

    /// <summary>
    /// Sets the time span for how often the application configuration should be downloaded
    /// </summary>
    /// <param name="value">Time span string</param>
    /// <returns>True if update was successful</returns>
    Task<bool> SetConfigurationExpirationTimespanAsync(string value);

    /// <summary>
    /// Gets the DateTime when the configuration was last successfully downloaded
    /// </summary>
    /// <returns>DateTime when the configuration was last downloaded</returns>
    Task<DateTime> GetConfigurationLastRetrievalDatetimeAsync();

    /// <summary>
    /// Sets the DateTime when the configuration was last successfully downloaded
    /// </summary>
    /// <param name="value">DateTime when the configuration was last downloaded</param>
    /// <returns>True if update is successfull</returns>
    Task<bool> SetConfigurationLastRetrievalDatetimeAsync(DateTime value);

    /// <summary>
    /// Ensure certificate is available or throws an exception
    /// </summary>
    /// <returns>True when ensured, false when storage is not available</returns>
    /// <exception cref="InvalidOperationException">When no certificate is available</exception>
    Task<bool> EnsureCertficateAsync();

    /// <summary>
    /// Gets the stored appInstanceId (ASP.NET appId for FIDO auth)
    /// </summary>
    /// <returns>appInstanceId</returns>
    Task<string> GetAppInstanceIdAsync();

    /// <summary>
    /// Gets the stored client secret
    /// </summary>
    /// <returns>Client secret</returns>
    Task<string> GetClientSecretAsync();

    /// <summary>
    /// Generates a new client secret that can be stored
    /// </summary>
    /// <returns>New client secret or null if unable to generate one.</returns>
    string GenerateClientSecret();

    /// <summary>
    /// Stores the given client secret.
    /// </summary>
    /// <param name="clientSecret">Client secret</param>
    /// <returns>True if storage was successful</returns>
    Task<bool> SetClientSecretAsync(string clientSecret);

    /// <summary>
    /// Removes the stored client secret
    /// </summary>
    /// <returns>True if if element was deleted</returns>
    bool RemoveClientSecret();

    /// <summary>
    /// Gets the stored application instance identifier
    /// </summary>
    /// <returns>Application instance identifier</returns>
    Task<string> GetInstanceIdAsync();

    /// <summary>
    /// Generates application instance identifier
    /// </summary>
    /// <returns>Application instance identifier</returns>
    string GenerateInstanceId();

    /// <summary>
    /// Stores the given application instance identifier
    /// </summary>
    /// <param name="instanceId">Application instance identifier</param>
    /// <returns>True if storage was successfull</returns>
    Task<bool> SetInstanceIdAsync(string instanceId);

    /// <summary>
    /// Removes the stored application instance identifier
    /// </summary>
    /// <returns>True if if element was deleted</returns>
    bool RemoveInstanceId();

    /// <summary>
    /// Gets the stored private key
    /// </summary>
    /// <returns>private key</returns>
    Task<string> GetAuthSecretPrivateAsync();

    /// <summary>
    /// Stores the given private key
    /// </summary>
    /// <param name="privateKey">private key</param>
    /// <returns>True if storage was successfull</returns>
    Task<bool> SetAuthSecretPrivateAsync(string privateKey);
    /// <summary>
    /// Reads the private key kept for biometric login. It has its own member, separate from
    /// GetAuthSecretPrivateAsync, so callers pick the key by login mode rather than by a parameter.
    /// The contract says nothing about the result when no key has been stored, so callers should
    /// handle both null and empty before using the value.
    /// </summary>
    Task<string> GetBiometricAuthSecretPrivateAsync();
    /// <summary>
    /// Stores the private key for biometric login, with the same bool success result as
    /// SetAuthSecretPrivateAsync. Callers should check that bool before treating biometric setup as
    /// finished, since a false result means the key was not kept.
    /// </summary>
    Task<bool> SetBiometricAuthSecretPrivateAsync(string privateKey);

    /// <summary>
    /// Stores the hash of hidden mesages
    /// </summary>
    /// <param name="hiddenMessageHashes">Hidden message hashes</param>
    /// <returns>True if storage was successfull</returns>
    Task<bool> SetHiddenMessageHashesAsync(Dictionary<string, DateTime> hiddenMessageHashes);

    /// <summary>
    /// Retrieves the hash of hidden mesages
    /// </summary>
    /// <returns>Hidden message hashes</returns>
    Task<Dictionary<string, DateTime>> GetHiddenMessageHashesAsync();

    /// <summary>
    /// Removes any existing hidden message hashes
    /// </summary>
    /// <returns>True by default</returns>
    Task<bool> RemoveHiddenMessageHashesAsync();

    /// <summary>
    /// Returns the current biometric activation status
    /// </summary>
    /// <returns>Current biometric activation status</returns>
    Task<(bool setupComplete, bool confirmed, string stateHash)> GetBiometricsActivationStatusAsync();

    /// <summary>
    /// Sets the current biometric activation status
    /// </summary>
    /// <param name="biometricsActivationStatus">Current biometric activation status</param>
    /// <returns>True by default</returns>
    Task<bool> SetBiometricsActivationStatusAsync((bool setupComplete, bool confirmed, string stateHash) biometricsActivationStatus);

    /// <summary>
    /// Gets the stored biometrics state hash
    /// </summary>
    /// <returns>Stored biometrics state hash</returns>
    Task<string> GetSavedBiometricsStateHash();

    /// <summary>
    /// Stores biometrics state hash
    /// </summary>
    /// <param name="stateHash">Biometrics state hash</param>
    /// <returns>True by default</returns>
    Task<bool> SetSavedBiometricsStateHash(string stateHash);

    /// <summary>
    /// Removes the stored biometrics state hash
    /// </summary>
    /// <returns>True by default</returns>
    bool RemoveSavedBiometricsStateHash();

    /// <summary>
    /// Gets boolean for menu environment switcher
    /// </summary>
    /// <returns>Menu environment switcher state</returns>
    Task<bool> GetMenuEnvironmentSwitcherStateAsync();

    /// <summary>
    /// Sets boolean for menu environment switcher
    /// </summary>
    /// <returns>Menu environment switcher state</returns>
    Task<bool> SetMenuEnvironmentSwitcherStateAsync(bool isActive);

    /// <summary>
    /// Gets the active environment
    /// </summary>
    /// <returns>Active environment</returns>
    Task<string> GetActiveEnvironmentAsync();

    /// <summary>
    /// Sets the active environment
    /// </summary>
    /// <returns>True if update was successful</returns>
    Task<bool> SetActiveEnvironmentAsync(string environment);

    /// <summary>
    /// Gets debugging mode boolean
    /// </summary>
    /// <returns>Debugging mode state</returns>
    Task<bool> GetDebugginModeEnabledAsync();

    /// <summary>
    /// Sets debugging mode boolean
    /// </summary>
    /// <returns>Debugging mode state</returns>
    Task<bool> SetDebugginModeEnabledAsync(bool enabled);

    /// <summary>
    /// Stores the hash of hidden tokens
    /// </summary>
    /// <param name="hiddenMessageHashes">Hidden message hashes</param>
    /// <returns>True if storage was successfull</returns>
    Task<bool> SetTokenHiddenMessageHashesAsync(Dictionary<string, string> hiddenMessageHashes);

    /// <summary>
    /// Retrieves the hash of hidden tokens
    /// </summary>
    /// <returns>Hidden token hashes</returns>
    Task<Dictionary<string, string>> GetTokenHiddenMessageHashesAsync();

    /// <summary>
    /// Sets the ids of hidden expiring tokens.
    /// </summary>
    /// <param name="tokenId">Hashed token IDs.</param>
    /// <returns>true</returns>
    Task<bool> SetHiddenExpiringTokenIdsAsync(HashSet<string> tokenId);

    /// <summary>
    /// Get set of hidden expiring tokenIds
    /// </summary>
    Task<HashSet<string>> GetHiddenExpiringTokenIdsAsync();
}
