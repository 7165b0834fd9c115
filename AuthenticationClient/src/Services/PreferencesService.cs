/*
 * Keeps the app's state on the device through the MAUI Preferences and SecureStorage APIs, with
 * one key constant per value. Small helpers do the reading and writing: GetJson and SetJson for
 * collections and records, Set for plain values, SetSecureAsync for secrets, and GetTimeSpan for
 * spans kept as text. Most getters fall back to a default when their key is absent, so callers can
 * read before anything was written. The Preferences-based methods finish synchronously and hand
 * back already completed tasks.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Common.Models;
using Common.Services;
using Microsoft.Maui.Storage;

namespace AuthenticationClient.Services;

/// <summary>
/// The app's stored state: plain settings in MAUI Preferences, secrets (certificate, client secret,
/// auth-secret keys) in SecureStorage. Maps and lists are kept as JSON.
/// </summary>
public class PreferencesService : IPreferencesService
{
    /// <summary>
    /// Defaults returned by GetPinCodeLengthsAsync, GetCertExpirationNoticeAsync and
    /// GetConfigurationExpirationTimespanAsync until other values are stored.
    /// </summary>
    private const ushort DefaultMinPinLength = 6;
    private const ushort DefaultMaxPinLength = 8;
    private static readonly TimeSpan DefaultCertExpirationNotice = TimeSpan.FromDays(30);
    private static readonly TimeSpan DefaultConfigurationExpiration = TimeSpan.FromDays(1);
    /// <summary>
    /// Byte count of a generated client secret: 32 bytes encode to a Base64 text of 44 characters
    /// ending in one '='.
    /// </summary>
    private const int ClientSecretLength = 32;

    private const string CertificateKey = "Certificate";
    private const string SignCountKey = "SignCount";
    private const string CertMetaDataKey = "CertMetaData";
    private const string ConfigurationHashKey = "ConfigurationHash";
    private const string MinPinLengthKey = "MinPinLength";
    private const string MaxPinLengthKey = "MaxPinLength";
    private const string TrustedCertificatesKey = "TrustedCertificates";
    private const string TrustedServersKey = "TrustedServers";
    private const string CertExpirationNoticeKey = "CertExpirationNotice";
    private const string ConfigSignatureKey = "ConfigSignature";
    private const string ConfigurationExpirationKey = "ConfigurationExpirationTimespan";
    private const string ConfigurationRetrievedKey = "ConfigurationLastRetrieval";
    private const string AppInstanceIdKey = "AppInstanceId";
    private const string ClientSecretKey = "ClientSecret";
    private const string InstanceIdKey = "InstanceId";
    private const string AuthSecretPrivateKey = "AuthSecretPrivate";
    private const string BiometricAuthSecretPrivateKey = "BiometricAuthSecretPrivate";
    private const string HiddenMessageHashesKey = "HiddenMessageHashes";
    private const string BiometricsActivationKey = "BiometricsActivationStatus";
    private const string BiometricsStateHashKey = "BiometricsStateHash";
    private const string MenuEnvironmentSwitcherKey = "MenuEnvironmentSwitcher";
    private const string ActiveEnvironmentKey = "ActiveEnvironment";
    private const string DebuggingModeKey = "DebuggingMode";
    private const string TokenHiddenMessageHashesKey = "TokenHiddenMessageHashes";
    private const string HiddenExpiringTokenIdsKey = "HiddenExpiringTokenIds";

    /// <summary>
    /// An absent key gives defaultValue, and so does stored JSON that deserializes to null, such as
    /// "null"; text that is not valid JSON makes JsonSerializer throw to the caller.
    /// </summary>
    private static T GetJson<T>(string key, T defaultValue)
    {
        var json = Preferences.Default.Get<string?>(key, null);
        return json == null ? defaultValue : JsonSerializer.Deserialize<T>(json) ?? defaultValue;
    }

    /// <summary>
    /// Serialized with default JsonSerializer options, so GetJson must read the key back with the
    /// same type.
    /// </summary>
    private static Task<bool> SetJson<T>(string key, T value)
    {
        Preferences.Default.Set(key, JsonSerializer.Serialize(value));
        return Task.FromResult(true);
    }

    /// <summary>
    /// Preferences only accepts a fixed set of types such as bool, int, long, string and DateTime,
    /// which is why callers convert ushort and uint values to int or long first.
    /// </summary>
    private static Task<bool> Set<T>(string key, T value)
    {
        Preferences.Default.Set(key, value);
        return Task.FromResult(true);
    }

    private static async Task<bool> SetSecureAsync(string key, string value)
    {
        await SecureStorage.Default.SetAsync(key, value);
        return true;
    }

    /// <summary>
    /// Spans are stored as text and parsed on read: "1.00:00:00" reads as one day, while a missing
    /// key or text such as "abc" gives defaultValue.
    /// </summary>
    private static TimeSpan GetTimeSpan(string key, TimeSpan defaultValue) =>
        TimeSpan.TryParse(Preferences.Default.Get<string?>(key, null), out var value) ? value : defaultValue;

    /// <summary>Makes the client secret and instance id when they are not there yet.</summary>
    public async Task InitAsync()
    {
        // Values are only generated when missing, so running InitAsync on every start keeps an
        // existing secret and instance id.
        if (string.IsNullOrEmpty(await GetClientSecretAsync()))
        {
            await SetClientSecretAsync(GenerateClientSecret());
        }
        if (string.IsNullOrEmpty(await GetInstanceIdAsync()))
        {
            await SetInstanceIdAsync(GenerateInstanceId());
        }
    }

    public async Task<bool> StoreCertificateAsync(string certificate, uint signCount = 0u)
    {
        // Clears the old certificate, its sign count and its metadata first but keeps the
        // auth-secret private key, so a new certificate can be stored alongside the key pair that
        // already exists.
        await RemoveCertificateAsync(keepKeyPair: true);
        await SetSecureAsync(CertificateKey, certificate);
        // Stored as long because Preferences has no uint; with the default of 0, the first
        // GetCredentialNextSignatureCount call returns 1.
        return await Set(SignCountKey, (long)signCount);
    }

    /// <summary>
    /// SecureStorage gives null when nothing is stored; EnsureCertficateAsync treats that like an
    /// empty certificate.
    /// </summary>
    public async Task<string> RetrieveCertificateAsync() => (await SecureStorage.Default.GetAsync(CertificateKey))!;

    public Task<bool> RemoveCertificateAsync(bool keepKeyPair = false)
    {
        SecureStorage.Default.Remove(CertificateKey);
        Preferences.Default.Remove(SignCountKey);
        Preferences.Default.Remove(CertMetaDataKey);
        // Only a full removal drops the auth-secret private key; the biometric private key is not
        // touched here.
        if (!keepKeyPair)
        {
            SecureStorage.Default.Remove(AuthSecretPrivateKey);
        }
        return Task.FromResult(true);
    }

    public Task<bool> StoreCertMetaData(CertMetaData metaData) => Set(CertMetaDataKey, metaData.ToJson());

    public Task<CertMetaData> GetCertMetaDataAsync()
    {
        var json = Preferences.Default.Get<string?>(CertMetaDataKey, null);
        // With no metadata stored this returns null despite the non-nullable type;
        // GetCredentialIdAsync turns that into an empty string.
        return Task.FromResult(json == null ? null! : CertMetaData.FromJson(json)!);
    }

    public async Task<string> GetCredentialIdAsync() => (await GetCertMetaDataAsync())?.CredentialId ?? string.Empty;

    /// <summary>Counts up the stored signature count and gives the new value.</summary>
    public Task<uint> GetCredentialNextSignatureCount()
    {
        // Reads the stored long, which is 0 when absent, adds one and saves it before returning,
        // so a stored 41 yields 42 and leaves 42 for the next call.
        var next = (uint)Preferences.Default.Get(SignCountKey, 0L) + 1;
        Preferences.Default.Set(SignCountKey, (long)next);
        return Task.FromResult(next);
    }

    public Task<string> GetConfigurationHashAsync() => Task.FromResult(Preferences.Default.Get(ConfigurationHashKey, string.Empty));

    public Task<bool> SetConfigurationHashAsync(string hashValue) => Set(ConfigurationHashKey, hashValue);

    public Task<(ushort MinPinLength, ushort MaxPinLength)> GetPinCodeLengthsAsync() => Task.FromResult(
        ((ushort)Preferences.Default.Get(MinPinLengthKey, (int)DefaultMinPinLength), (ushort)Preferences.Default.Get(MaxPinLengthKey, (int)DefaultMaxPinLength)));

    public Task<bool> SetPinCodeLengthsAsync((ushort MinPinLength, ushort MaxPinLength) pinCodeValues)
    {
        Preferences.Default.Set(MinPinLengthKey, (int)pinCodeValues.MinPinLength);
        return Set(MaxPinLengthKey, (int)pinCodeValues.MaxPinLength);
    }

    /// <summary>
    /// Forgets the server list an earlier configuration trusted; the trusted certificates of the
    /// current configuration are kept apart from it.
    /// </summary>
    public bool RemoveTrustedServers()
    {
        Preferences.Default.Remove(TrustedServersKey);
        // Reports whether the key is gone after the removal.
        return !Preferences.Default.ContainsKey(TrustedServersKey);
    }

    public Task<List<string>> GetTrustedCertificatesAsync() => Task.FromResult(GetJson(TrustedCertificatesKey, new List<string>()));

    /// <summary>
    /// A null list is stored as an empty JSON array.
    /// </summary>
    public Task<bool> SetTrustedCertificatesAsync(List<string> certs) => SetJson(TrustedCertificatesKey, certs ?? new List<string>());

    public Task<TimeSpan> GetCertExpirationNoticeAsync() => Task.FromResult(GetTimeSpan(CertExpirationNoticeKey, DefaultCertExpirationNotice));

    /// <summary>
    /// The text is not checked when it is written; an unparsable value makes the getter return its
    /// default of 30 days.
    /// </summary>
    public Task<bool> SetCertExpirationNoticeAsync(string value) => Set(CertExpirationNoticeKey, value);

    public Task<string> GetConfigSignatureAsync() => Task.FromResult(Preferences.Default.Get(ConfigSignatureKey, string.Empty));

    public Task<bool> SetConfigSignatureAsync(string signature) => Set(ConfigSignatureKey, signature);

    public Task<TimeSpan> GetConfigurationExpirationTimespanAsync() => Task.FromResult(GetTimeSpan(ConfigurationExpirationKey, DefaultConfigurationExpiration));

    /// <summary>
    /// Not checked when written; an unparsable value makes the getter return its default of one
    /// day.
    /// </summary>
    public Task<bool> SetConfigurationExpirationTimespanAsync(string value) => Set(ConfigurationExpirationKey, value);

    /// <summary>
    /// Returns DateTime.MinValue when no retrieval time has ever been stored.
    /// </summary>
    public Task<DateTime> GetConfigurationLastRetrievalDatetimeAsync() => Task.FromResult(Preferences.Default.Get(ConfigurationRetrievedKey, DateTime.MinValue));

    public Task<bool> SetConfigurationLastRetrievalDatetimeAsync(DateTime value) => Set(ConfigurationRetrievedKey, value);

    public async Task<bool> EnsureCertficateAsync()
    {
        // A null or empty certificate throws InvalidOperationException; otherwise the method
        // returns true.
        if (string.IsNullOrEmpty(await RetrieveCertificateAsync()))
        {
            throw new InvalidOperationException("No certificate is stored");
        }
        return true;
    }

    public async Task<string> GetAppInstanceIdAsync() => (await SecureStorage.Default.GetAsync(AppInstanceIdKey)) ?? string.Empty;

    public async Task<string> GetClientSecretAsync() => (await SecureStorage.Default.GetAsync(ClientSecretKey)) ?? string.Empty;

    /// <summary>
    /// Random bytes from the cryptographic RandomNumberGenerator, encoded as Base64.
    /// </summary>
    public string GenerateClientSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(ClientSecretLength));

    public Task<bool> SetClientSecretAsync(string clientSecret) => SetSecureAsync(ClientSecretKey, clientSecret);

    /// <summary>
    /// Returns SecureStorage's Remove result, which is true when the key was present and removed.
    /// </summary>
    public bool RemoveClientSecret() => SecureStorage.Default.Remove(ClientSecretKey);

    public async Task<string> GetInstanceIdAsync() => (await SecureStorage.Default.GetAsync(InstanceIdKey)) ?? string.Empty;

    /// <summary>
    /// A new random GUID in its 36-character hyphenated form.
    /// </summary>
    public string GenerateInstanceId() => Guid.NewGuid().ToString();

    public Task<bool> SetInstanceIdAsync(string instanceId) => SetSecureAsync(InstanceIdKey, instanceId);

    public bool RemoveInstanceId() => SecureStorage.Default.Remove(InstanceIdKey);

    public async Task<string> GetAuthSecretPrivateAsync() => (await SecureStorage.Default.GetAsync(AuthSecretPrivateKey)) ?? string.Empty;

    public Task<bool> SetAuthSecretPrivateAsync(string privateKey) => SetSecureAsync(AuthSecretPrivateKey, privateKey);

    public async Task<string> GetBiometricAuthSecretPrivateAsync() => (await SecureStorage.Default.GetAsync(BiometricAuthSecretPrivateKey)) ?? string.Empty;

    public Task<bool> SetBiometricAuthSecretPrivateAsync(string privateKey) => SetSecureAsync(BiometricAuthSecretPrivateKey, privateKey);

    public Task<bool> SetHiddenMessageHashesAsync(Dictionary<string, DateTime> hiddenMessageHashes) => SetJson(HiddenMessageHashesKey, hiddenMessageHashes);

    public Task<Dictionary<string, DateTime>> GetHiddenMessageHashesAsync() => Task.FromResult(GetJson(HiddenMessageHashesKey, new Dictionary<string, DateTime>()));

    public Task<bool> RemoveHiddenMessageHashesAsync()
    {
        Preferences.Default.Remove(HiddenMessageHashesKey);
        return Task.FromResult(true);
    }

    public Task<(bool setupComplete, bool confirmed, string stateHash)> GetBiometricsActivationStatusAsync()
    {
        // With nothing stored, setup is not complete, not confirmed, and the state hash is empty.
        var status = GetJson(BiometricsActivationKey, new BiometricsActivation(false, false, string.Empty));
        return Task.FromResult((status.SetupComplete, status.Confirmed, status.StateHash));
    }

    public Task<bool> SetBiometricsActivationStatusAsync((bool setupComplete, bool confirmed, string stateHash) biometricsActivationStatus) =>
        SetJson(BiometricsActivationKey, new BiometricsActivation(biometricsActivationStatus.setupComplete, biometricsActivationStatus.confirmed, biometricsActivationStatus.stateHash));

    /// <summary>
    /// Gives the stored JSON named properties for the three values; System.Text.Json skips the
    /// fields of a value tuple by default.
    /// </summary>
    private record BiometricsActivation(bool SetupComplete, bool Confirmed, string StateHash);

    public Task<string> GetSavedBiometricsStateHash() => Task.FromResult(Preferences.Default.Get(BiometricsStateHashKey, string.Empty));

    public Task<bool> SetSavedBiometricsStateHash(string stateHash) => Set(BiometricsStateHashKey, stateHash);

    public bool RemoveSavedBiometricsStateHash()
    {
        Preferences.Default.Remove(BiometricsStateHashKey);
        return true;
    }

    /// <summary>
    /// The environment switcher menu stays hidden until it has been turned on.
    /// </summary>
    public Task<bool> GetMenuEnvironmentSwitcherStateAsync() => Task.FromResult(Preferences.Default.Get(MenuEnvironmentSwitcherKey, false));

    public Task<bool> SetMenuEnvironmentSwitcherStateAsync(bool isActive) => Set(MenuEnvironmentSwitcherKey, isActive);

    public Task<string> GetActiveEnvironmentAsync() => Task.FromResult(Preferences.Default.Get(ActiveEnvironmentKey, string.Empty));

    public Task<bool> SetActiveEnvironmentAsync(string environment) => Set(ActiveEnvironmentKey, environment);

    public Task<bool> GetDebugginModeEnabledAsync() => Task.FromResult(Preferences.Default.Get(DebuggingModeKey, false));

    public Task<bool> SetDebugginModeEnabledAsync(bool enabled) => Set(DebuggingModeKey, enabled);

    public Task<bool> SetTokenHiddenMessageHashesAsync(Dictionary<string, string> hiddenMessageHashes) => SetJson(TokenHiddenMessageHashesKey, hiddenMessageHashes);

    public Task<Dictionary<string, string>> GetTokenHiddenMessageHashesAsync() => Task.FromResult(GetJson(TokenHiddenMessageHashesKey, new Dictionary<string, string>()));

    public Task<bool> SetHiddenExpiringTokenIdsAsync(HashSet<string> tokenId) => SetJson(HiddenExpiringTokenIdsKey, tokenId);

    /// <summary>
    /// A set, so a token id that is hidden twice is kept only once; a missing key gives an empty
    /// set.
    /// </summary>
    public Task<HashSet<string>> GetHiddenExpiringTokenIdsAsync() => Task.FromResult(GetJson(HiddenExpiringTokenIdsKey, new HashSet<string>()));
}
