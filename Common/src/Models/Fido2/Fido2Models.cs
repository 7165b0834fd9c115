/*
 * Models for the FIDO2 flows: WebAuthn creation and request options and the credentials returned,
 * mapped to JSON, plus out-of-band extensions and a COSE RSA key. Extension requests carry the key
 * they go under in ExtensionKeyName, set by each subclass constructor and kept out of JSON;
 * extension results carry ExtensionName the same way and produce their payload as CBOR through
 * GetExtensionData. The CSR result encodes only its string, while the device-info, auth-secret
 * registration and auth results convert their own JSON serialization, the device-info one after
 * filling its fields from the running device. CoseRSAPublicKey takes its numbers from a
 * certificate or CSR and writes them as a COSE_Key map.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Macross.Json.Extensions;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using PeterO.Cbor;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Common.Models.Fido2
{
    public class CredentialData
    {
        public byte[]? Aaguid { get; set; }
        public byte[]? CredentialId { get; set; }
        public CosePublicKey? PublicKey { get; set; }
    }

    public class OobDeviceInfoExtensionResult : OobExtensionResult
    {
        private const string DeviceInfoExtensionName = "deviceInformation";

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("model")]
        public string? Model { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("operatingSystem")]
        public string? OS { get; set; }

        public OobDeviceInfoExtensionResult()
        {
            this.ExtensionName = OobDeviceInfoExtensionResult.DeviceInfoExtensionName;
        }

        /// <summary>
        /// Overwrites Name, Model and OS from the device on every call, so values set earlier are
        /// lost; Name follows the pattern "&lt;Manufacturer&gt; (&lt;DeviceType&gt; &lt;Idiom&gt;)"
        /// and OS is the platform name and version. The JSON is then converted to a CBOR map with
        /// keys name, model and operatingSystem; ExtensionName is ignored by JSON and so is not in
        /// the map.
        /// </summary>
        public override PeterO.Cbor.CBORObject GetExtensionData()
        {
            this.Name = $"{Microsoft.Maui.Devices.DeviceInfo.Manufacturer} ({Microsoft.Maui.Devices.DeviceInfo.DeviceType} {Microsoft.Maui.Devices.DeviceInfo.Idiom})";
            this.Model = Microsoft.Maui.Devices.DeviceInfo.Model;
            this.OS = $"{Common.Helpers.PlatformHelper.OSName} {Common.Helpers.PlatformHelper.OSVersion}";
            return PeterO.Cbor.CBORObject.FromJSONString(System.Text.Json.JsonSerializer.Serialize(this));
        }
    }

    public class OobCsrExtensionResult : OobExtensionResult
    {
        private const string CsrExtensionName = "CSR";

        [System.Text.Json.Serialization.JsonPropertyName("csr")]
        public string? Csr { get; set; }

        public OobCsrExtensionResult()
        {
            this.ExtensionName = OobCsrExtensionResult.CsrExtensionName;
        }

        /// <summary>
        /// Encodes the CSR as a bare CBOR text string, not a map; a null Csr gives CBOR null.
        /// </summary>
        public override PeterO.Cbor.CBORObject GetExtensionData()
        {
            return PeterO.Cbor.CBORObject.FromObject(this.Csr);
        }
    }

    public class OobAuthSecretRegistrationExtensionResult : OobExtensionResult
    {
        private const string AuthSecretRegistrationExtensionName = "jalratro_registration_authSecret";

        [System.Text.Json.Serialization.JsonPropertyName("instanceId")]
        public string? InstanceId { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("pinClientHashed")]
        public string? PinClientHashed { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("authSecretPublic")]
        public string? AuthSecretPublic { get; set; }

        public OobAuthSecretRegistrationExtensionResult()
        {
            this.ExtensionName = OobAuthSecretRegistrationExtensionResult.AuthSecretRegistrationExtensionName;
        }

        /// <summary>
        /// Converts the JSON of the three properties into a CBOR map; a null property is written as
        /// JSON null and so appears as a CBOR null entry rather than being left out.
        /// </summary>
        public override PeterO.Cbor.CBORObject GetExtensionData()
        {
            return PeterO.Cbor.CBORObject.FromJSONString(System.Text.Json.JsonSerializer.Serialize(this));
        }
    }

    /// <summary>
    /// Base for extension inputs; ExtensionKeyName is a field kept out of JSON that starts empty
    /// and is set by each subclass constructor.
    /// </summary>
    public class OobExtensionRequest
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public string ExtensionKeyName = "";
    }

    /// <summary>
    /// Base for extension outputs: ExtensionName names the extension outside the payload and stays
    /// out of JSON, and each subclass decides in GetExtensionData how its payload is encoded.
    /// </summary>
    public abstract class OobExtensionResult
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public string ExtensionName { get; set; } = string.Empty;

        public abstract PeterO.Cbor.CBORObject GetExtensionData();
        
        /// <summary>
        /// Serializes the runtime type, so the members a subclass adds are written too.
        /// </summary>
        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(this, this.GetType());
        }
    }

    /// <summary>
    /// No constructor here sets ExtensionName, so it stays empty; GetExtensionData converts the
    /// JSON of Message into a CBOR map.
    /// </summary>
    public class OobAuthExtensionResult : OobExtensionResult
    {
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; set; }
        public override PeterO.Cbor.CBORObject GetExtensionData()
        {
            return PeterO.Cbor.CBORObject.FromJSONString(System.Text.Json.JsonSerializer.Serialize(this));
        }
    }

    public partial class OobAuthSecretChallengeExtensionResult : OobExtensionResult
    {
        private const string AuthSecretChallengeExtensionName = "jalratro_authentication_authSecret";
        private const string JwtTokenClaim = "authSecretChallenge";

        /// <summary>
        /// These carry no JSON names, so they serialize under their property names.
        /// </summary>
        public string? Challenge { get; set; }
        public string? PrivateKey { get; set; }
        public string? PublicKey { get; set; }

        public OobAuthSecretChallengeExtensionResult()
        {
            this.ExtensionName = OobAuthSecretChallengeExtensionResult.AuthSecretChallengeExtensionName;
        }
    }

    public class OobAuthCorrelationIdRequest : OobExtensionRequest
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public const string ExtensionName = "correlationId";

        /// <summary>
        /// Get-only, fixed once by the constructor.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("correlationId")]
        public string CorrelationId { get; }

        public OobAuthCorrelationIdRequest(string correlationId)
        {
            this.ExtensionKeyName = OobAuthCorrelationIdRequest.ExtensionName;
            this.CorrelationId = correlationId;
        }
    }

    /// <summary>
    /// Request extension carrying an auth-secret challenge under
    /// "jalratro_authentication_authSecret".
    /// </summary>
    public class OobAuthSecretChallengeExtensionRequest : OobExtensionRequest
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public const string ExtensionName = "jalratro_authentication_authSecret";

        /// <summary>
        /// Written under the JSON key "name", not "challenge".
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Challenge { get; set; }

        public OobAuthSecretChallengeExtensionRequest(string challenge)
        {
            this.ExtensionKeyName = OobAuthSecretChallengeExtensionRequest.ExtensionName;
            this.Challenge = challenge;
        }
    }

    /// <summary>
    /// Empty is a separate flag and is not derived from Extensions.
    /// </summary>
    public class PublicKeyCredentialRequestOptionsExtensions
    {
        public bool Empty { get; set; }
        public Dictionary<string, AuthenticationExtensionClientInput>? Extensions { get; set; }
    }

    /// <summary>
    /// RSA parameters are held as raw big-endian byte arrays, as RSAParameters gives them.
    /// </summary>
    public class CoseRSAPublicKey : CosePublicKey
    {
        public CoseRSAPublicKey() { }

        /// <summary>
        /// Reads the public key from the certificate through Bouncy Castle and converts it to
        /// RSAParameters; a certificate without an RSA key makes the cast throw. A certificate
        /// carries no private key, so D through QInv come out null.
        /// </summary>
        public CoseRSAPublicKey(CoseAlgorithmIdentifier alg, X509Certificate2 certificate)
        {
            var rsaParameters = DotNetUtilities.ToRSAParameters((RsaKeyParameters)DotNetUtilities.FromX509Certificate(certificate).GetPublicKey());

            this.Alg = alg;
            this.KeyType = CoseKeyType.RSA;
            this.N = rsaParameters.Modulus;
            this.E = rsaParameters.Exponent;
            this.D = rsaParameters.D;
            this.P = rsaParameters.P;
            this.Q = rsaParameters.Q;
            this.DP = rsaParameters.DP;
            this.DQ = rsaParameters.DQ;
            this.QInv = rsaParameters.InverseQ;
        }

        /// <summary>
        /// Same conversion from the public key inside the CSR; a non-RSA key in the request makes
        /// the cast throw.
        /// </summary>
        public CoseRSAPublicKey(CoseAlgorithmIdentifier alg, Pkcs10CertificationRequest certificateRequest)
        {
            var rsaParameters = DotNetUtilities.ToRSAParameters((RsaKeyParameters)certificateRequest.GetPublicKey());

            this.Alg = alg;
            this.KeyType = CoseKeyType.RSA;
            this.N = rsaParameters.Modulus;
            this.E = rsaParameters.Exponent;
            this.D = rsaParameters.D;
            this.P = rsaParameters.P;
            this.Q = rsaParameters.Q;
            this.DP = rsaParameters.DP;
            this.DQ = rsaParameters.DQ;
            this.QInv = rsaParameters.InverseQ;
        }


        public byte[]? N { get; set; }
        public byte[]? E { get; set; }
        public byte[]? D { get; set; }
        public byte[]? P { get; set; }
        public byte[]? Q { get; set; }
        public byte[]? DP { get; set; }
        public byte[]? DQ { get; set; }
        public byte[]? QInv { get; set; }

        /// <summary>
        /// Emits a COSE_Key map: label 1 is the key type, label 3 the algorithm, -1 the modulus n
        /// and -2 the exponent e. The labels from -3 to -8 hold the remaining RSA parameters in the
        /// order shown, each only when it is set, so a public key has just the first four labels.
        /// Label order here is the order written to the map.
        /// </summary>
        public override byte[] GetEncoded()
        {
            // Both RSA constructors fill N and E; after the parameterless constructor they must be
            // set before encoding.
            var map = PeterO.Cbor.CBORObject.NewMap()
                .Add(1, this.KeyType)
                .Add(3, this.Alg)
                .Add(-1, this.N!)
                .Add(-2, this.E!);
            foreach (var (label, value) in new[] { (-3, this.D), (-4, this.P), (-5, this.Q), (-6, this.DP), (-7, this.DQ), (-8, this.QInv) })
            {
                if (value != null) map.Add(label, value);
            }
            return map.EncodeToBytes();
        }
    }

    /// <summary>
    /// No JSON names are given, so these serialize under their C# property names.
    /// </summary>
    public class PublicKeyCredential
    {
        public KeyType? Type { get; set; }
        public string? Id { get; set; }
        public byte[]? RawId { get; set; }
        public AuthenticatorAttestationResponse? Response { get; set; }
        public Dictionary<string, object>? ClientExtensionsResults { get; set; }
    }

    /// <summary>
    /// Challenge has no Base64Url converter, so System.Text.Json writes it as standard base64,
    /// unlike the challenge in PublicKeyCredentialRequestOptions.
    /// </summary>
    public class PublicKeyCredentialCreationOptions
    {
        [System.Text.Json.Serialization.JsonPropertyName("challenge")]
        public byte[]? Challenge { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("rp")]
        public RelyingParty? Rp { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("user")]
        public User? User { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("pubKeyCredParams")]
        public List<PublicKeyCredentialParameter>? PubKeyCredParams { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("authenticatorSelection")]
        public AuthenticatorSelection? AuthenticatorSelection { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("timeout")]
        public int? Timeout { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("extensions")]
        public Dictionary<string, object>? Extensions { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("attestation")]
        public AttestationType? Attestation { get; set; }

        /// <summary>
        /// With the default options, null members are written as JSON null.
        /// </summary>
        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
    }

    public class PublicKeyCredentialDescriptor
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public KeyType? Type { get; set; }

        /// <summary>
        /// Id is read and written as base64url text.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(Fido2NetLib.Base64UrlConverter))]
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public byte[]? Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("transports")]
        public List<string>? Transports { get; set; }
    }

    public class PublicKeyCredentialGet
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public KeyType? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }

        /// <summary>
        /// RawId uses the default standard base64 encoding, while Id is a plain string.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rawId")]
        public byte[]? RawId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("response")]
        public AuthenticatorAssertionResponse? Response { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("clientExtensionsResults")]
        public Dictionary<string, object>? ClientExtensionsResults { get; set; }

        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
    }

    public class PublicKeyCredentialParameter
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public KeyType Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("alg")]
        public int Alg { get; set; }
    }

    /// <summary>
    /// This type encapsulates the parameters that are passed when an application is requesting an assertion for a User, including the Relying Party Identifier, a challenge, five optional parameters, and any extensions that the client supports.
    /// </summary>
    public class PublicKeyCredentialRequestOptions
    {
        [System.Text.Json.Serialization.JsonConverter(typeof(Fido2NetLib.Base64UrlConverter))]
        [System.Text.Json.Serialization.JsonPropertyName("challenge")]
        public byte[]? Challenge { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("timeout")]
        public int? Timeout { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("rpId")]
        public string? RpId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("allowCredentials")]
        public List<PublicKeyCredentialDescriptor>? AllowCredentials { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("userVerification")]
        public UserVerificationType? UserVerification { get; set; }

        /// <summary>
        /// Extension inputs as a flat string-to-string map.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("extensions")]
        public Dictionary<string, string>? Extensions { get; set; }

        /// <summary>
        /// Returns null for the JSON literal null and throws on malformed JSON.
        /// </summary>
        public static PublicKeyCredentialRequestOptions? FromJson(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<PublicKeyCredentialRequestOptions>(json);
        }
    }

    public class PublicKeyCredentialCreate
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public KeyType? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string? Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("rawId")]
        public byte[]? RawId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("response")]
        public AuthenticatorAttestationResponse? Response { get; set; }

        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }
    }

    /// <summary>
    /// Extension request stored under "oobauth"; all other members are inherited.
    /// </summary>
    public class OobAuthExtensionRequest : OobAuthSignExtensionRequest
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public const string ExtensionName = "oobauth";

        public OobAuthExtensionRequest()
        {
            this.ExtensionKeyName = OobAuthExtensionRequest.ExtensionName;
        }


        /// <summary>
        /// Deserialization runs the parameterless constructor, so ExtensionKeyName is set to
        /// "oobauth" even though it is never read from the JSON.
        /// </summary>
        public static OobAuthExtensionRequest? FromJson(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<OobAuthExtensionRequest>(json);
        }
    }

    public class OobSignExtensionRequest : OobAuthSignExtensionRequest
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public const string ExtensionName = "oobsign";

        public OobSignExtensionRequest()
        {
            this.ExtensionKeyName = OobSignExtensionRequest.ExtensionName;
        }

        /// <summary>
        /// As with the oobauth request, the parameterless constructor sets ExtensionKeyName to
        /// "oobsign" during deserialization.
        /// </summary>
        public static OobSignExtensionRequest? FromJson(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<OobSignExtensionRequest>(json);
        }
    }
}
