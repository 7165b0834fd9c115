/*
 * Defines the objects passed to and from the server API and the results handed back to callers.
 * ApiStatus pairs a coarse status code with a numbered sub-status and an HTTP status, and
 * ApiResult wraps it with an untyped value. Request and response classes map to JSON through
 * explicit property names, while the result classes start in a failure or unknown state that a
 * caller must overwrite to report success. CertificateStatusData.FromJson turns a JSON object
 * keyed per certificate into CertificateStatus entries, building a CRL, OCSP or U2F revocation
 * status for each and logging failures through a static logger that has to be set beforehand.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Pkcs;
using Common.Models.Fido2;
using Microsoft.Extensions.Logging;
using PeterO.Cbor;
using Org.BouncyCastle.Ocsp;

namespace Common.Models.Api
{
    public class ApiStatus
    {
        /// <summary>
        /// Coarse outcome of a call; the explicit numbers keep each value fixed even if the members
        /// are reordered.
        /// </summary>
        public enum ApiStatusCode
        {
            Success= 0,
            Error= 1,
            Exception = 2
        }
        /// <summary>
        /// Detail codes grouped by range: 1000s for the PIN, 1100s for activation and registration,
        /// 1200s for authentication and orders, 1300 for level of assurance and 9000s for general
        /// request and encoding errors. No member has 1114, so a cast from that number gives an
        /// unnamed value that ToString prints as 1114/1114.
        /// </summary>
        public enum ApiSubStatusCode
        {
            RequestMissingPinClientHashed = 1000,
            RequestMissingInstanceId = 1001,
            RequestMissingNonce = 1002,
            RequestMissingNewPinClientHashed = 1003,
            ExistingNonce = 1004,
            NoPinInstance = 1005,
            TooManyPinTries = 1006,
            FailedRevocation = 1007,
            InvalidPin = 1008,
            FailedToCreatePinServerHashed = 1009,

            RequestMissingActivationCode = 1100,
            RequestMissingPersonIdentifier = 1101,
            RequestInvalidPersonIdentifierFormat = 1102,
            NoActivationCodeForPersonId = 1103,
            MaxNumberOfAttemptsUsed = 1104,
            ActivationCodeHasBeenConsumed = 1105,
            ActivationCodeHasExpired = 1106,
            WrongActivationCode = 1107,
            WrongPersonId = 1108,
            NoEnrollmentForChallenge = 1109,
            RequestPersonIdentifierMismatch = 1110,
            EnrollmentExpired = 1111,
            CertificateRegistrationFailed = 1112,
            ErroneousRegistrationInput = 1113,
            CouldNotListUserCertificates = 1115,
            TooManyActiveCertificates = 1116,
            UnknownFault = 1117,
            NoMatchingEnrollment = 1118,
            FailedToValidateRegistrationData = 1119,
            CsrExtensionValueMissing = 1120,
            AuthSecretInformationMissingInstanceId = 1121,
            AuthSecretInformationMissingPinClientHashed = 1122,
            AuthSecretInformationMissingAuthSecretPublic = 1123,
            AuthSecretInformationBadEncodingPinClientHashed = 1124,
            AuthSecretInformationBadEncodingPublicKey = 1125,
            AuthSecretInformationInvalidEcPublicKey = 1126,


            RequestMissingCredentials = 1200,
            MissingRegistrationForCredentials = 1201,
            InvalidQrCode = 1202,
            FailedToValidateAuthenticationData = 1203,
            MissingExtensionValidator = 1204,
            SignMessageValueMismatch = 1205,
            MissingAuthSecretJwt = 1206,
            CouldNotParseAuthSecretJwt = 1207,
            UnableToCreateJwsVerifier = 1208,
            FailedToVerifySignatureAuthSecretJwt = 1209,
            UnexpectedErrorDuringJwsVerification = 1210,
            CouldNotRestoreAuthSecretPublicKey = 1211,
            MissingClaimAuthSecretChallenge = 1212,
            FailedToExtractAuthSecretChallenge = 1213,
            AuthSecretChallengeMismatch = 1214,
            IssuerNotAllowed = 1215,
            CertificateVerificationFailed = 1216,
            CouldNotResolveOrder = 1217,
            CouldNotFindOrderForChallenge = 1218,
            OrderExpired = 1219,
            /// <summary>
            /// Starts its own range at 1300 though it is listed with the 1200 group.
            /// </summary>
            FailedToEvaluateLoa = 1300,

            UnexpectedExtension = 9000,
            MissingRequiredExtension = 9001,
            MissingRequiredExtensionValidator = 9002,
            UnexpectedPinClientHashLength = 9003,
            RequestObjectMissing = 9004,
            CertificateEncodingError = 9005,
            FailedToSerializeExtension = 9006,
            FidoMismatchingIds = 9007,
            MissingCertificate = 9008,
            NonExistingEndpoint = 9009,
            UnknownSessionId = 9010
        }

        public ApiStatusCode StatusCode { get; set; }
        public ApiSubStatusCode SubStatusCode { get; set; }
        public System.Net.HttpStatusCode HttpStatusCode { get; set; }
        public string? Message { get; set; }

        /// <summary>
        /// Builds one line with two spaces between fields; for example Error, HTTP 400, InvalidPin
        /// and message "x" give: ApiStatus: Error,  HttpStatus: 400/BadRequest,
        /// SubStatus:1008/InvalidPin,  Message: "x". A null Message prints as empty quotes.
        /// </summary>
        public override string ToString()
        {
            return $"ApiStatus: {this.StatusCode},  " +
                   $"HttpStatus: {(int)this.HttpStatusCode}/{this.HttpStatusCode},  " +
                   $"SubStatus:{(int)this.SubStatusCode}/{this.SubStatusCode},  " +
                   $"Message: \"{this.Message}\"";
        }
    }

    /// <summary>
    /// Carries a status together with an untyped value; the caller must know from context which
    /// type to cast ValueObject to, and it may be null.
    /// </summary>
    public class ApiResult
    {
        public ApiStatus ApiStatus { get; set; }
        public object? ValueObject { get; set; }

        public ApiResult(ApiStatus apiStatus, object? valueObject)
        {
            this.ApiStatus = apiStatus;
            this.ValueObject = valueObject;
        }
    }

    public class AuthStartRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("credentialIds")]
        public string[]? CredentialIds { get; set; }

        /// <summary>
        /// The key is spelled "autostartToken", unlike "autoStartToken" in OrderResponse; changing
        /// either spelling renames its JSON key.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("autostartToken")]
        public string? AutoStartToken { get; set; }
    }
    
    /// <summary>
    /// Both values are kept as plain strings and are not parsed here.
    /// </summary>
    public class ConfigurationContainer
    {
        [System.Text.Json.Serialization.JsonPropertyName("config")]
        public string? config { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("hash")]
        public string? hash { get; set; }
    }

    public class GetConfigurationResult
    {
        public GetConfigurationResultCode ResultCode { get; set; }

        /// <summary>
        /// Starts at ErrorOccurred, so a result that is never updated reads as a failure.
        /// </summary>
        public GetConfigurationResult()
        {
            this.ResultCode = GetConfigurationResultCode.ErrorOccurred;
        }
    }

    public class MessageResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    public class OrderCompletionData
    {
        [System.Text.Json.Serialization.JsonPropertyName("userCertificate")]
        public string? UserCertificate { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("revocationStatus")]
        public RevocationStatusData? RevocationStatus { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("credentialInformation")]
        public string? CredentialInformation { get; set; }
    }

    public class OrderResponse : JsonData<OrderResponse>
    {
        [System.Text.Json.Serialization.JsonPropertyName("orderRef")]
        public string? OrderRef { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("autoStartToken")]
        public string? AutoStartToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("qrStartToken")]
        public string? QrStartToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("qrStartSecret")]
        public string? QrStartSecret { get; set; }
    }

    public class RaConnectRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("activationCode")]
        public string? ActivationCode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("personIdentifier")]
        public string? PersonIdentifier { get; set; }
    }

    /// <summary>
    /// Version gate answer: a result code plus three permissions that default to false, so anything
    /// not explicitly allowed reads as denied.
    /// </summary>
    public class CheckVersionResult
    {
        public CheckVersionResultCode ResultCode { get; set; }
        public bool AllowOsVersion { get; set; }
        public bool AllowAppVersion { get; set; }
        public bool AllowBiometrics { get; set; }
    
        public CheckVersionResult()
        {
            this.ResultCode = CheckVersionResultCode.Unknown;
            this.AllowOsVersion = false;
            this.AllowAppVersion = false;
            this.AllowBiometrics = false;
        }

        /// <summary>
        /// Sets only the code; the three flags keep the bool default false.
        /// </summary>
        public CheckVersionResult(CheckVersionResultCode resultCode)
        {
            this.ResultCode = resultCode;
        }

        /// <summary>
        /// A null response leaves every flag false and, unlike the parameterless constructor, does
        /// not assign Unknown, so ResultCode keeps the enum value 0. A non-null response always
        /// yields CheckVersionSucceeded with its three flags copied.
        /// </summary>
        public CheckVersionResult(VersionCheckResponse response)
        {
            if (response != null)
            {
                this.ResultCode = CheckVersionResultCode.CheckVersionSucceeded;
                this.AllowOsVersion = response.AllowOsVersion;
                this.AllowAppVersion = response.AllowAppVersion;
                this.AllowBiometrics = response.AllowBiometrics;
            }
        }
    }

    public class CheckPinCodeResult
    {
        public CheckPinResultCode ResultCode { get; set; }
        public string? PinServerHashed { get; set; }
        public short RemainingPinAttempts { get; set; }

        /// <summary>
        /// Starts at BadParameters with no hash and -1 attempts, a value no real count can take, so
        /// callers can tell the fields were never filled.
        /// </summary>
        public CheckPinCodeResult()
        {
            this.ResultCode = CheckPinResultCode.BadParameters;
            this.PinServerHashed = null;
            this.RemainingPinAttempts = -1;
        }
    }

    public class CertificateStatusData
    {
        /// <summary>
        /// Shared by every call to FromJson; while it is null, parse errors are dropped without a
        /// log entry.
        /// </summary>
        [JsonIgnore]
        private static ILogger? logger;

        [System.Text.Json.Serialization.JsonPropertyName("revocationStatusData")]
        public RevocationStatusData? RevocationStatusData { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("levelOfAssurance")]
        public LevelOfAssuranceType? LevelOfAssurance { get; set; }

        /// <summary>
        /// Write-only; set it before calling FromJson so that skipped entries get logged.
        /// </summary>
        [JsonIgnore]
        public static ILogger? Logger { set { CertificateStatusData.logger = value; } }
        
        /// <summary>
        /// Expects a JSON object whose property names become the dictionary keys and whose values
        /// are CertificateStatusData objects. Malformed JSON or a top-level value other than an
        /// object throws here, outside the per-entry try, while the JSON literal null yields an
        /// empty dictionary.
        /// </summary>
        public static Dictionary<string, CertificateStatus>? FromJson(string json)
        {
            var dataObj = JsonSerializer.Deserialize<JsonObject>(json);
            var ret = new Dictionary<string, CertificateStatus>();
            if (dataObj != null)
            {
                // Each entry is parsed in its own try, so one bad entry is logged and left out
                // while the others are still added.
                foreach (var cert in dataObj)
                {
                    // Fallback for an entry whose type is missing or not one of the three handled
                    // cases: a CRL status with Undefined status and reason.
                    RevocationStatus revocationStatus = new CrlRevocationStatus(CredentialStatus.Undefined, RevocationReason.Undefined);
                    try
                    {
                        // A property whose value is null makes ToString throw, and the catch below
                        // skips that entry.
                        var dataStatus = JsonSerializer.Deserialize<CertificateStatusData>(cert.Value!.ToString());
                        // A missing reason takes the enum default.
                        var revocationReason = dataStatus?.RevocationStatusData?.Reason ?? default;
                        switch (dataStatus?.RevocationStatusData?.Type)
                        {
                            case RevocationStatusType.Crl:
                                revocationStatus = new CrlRevocationStatus(dataStatus!.RevocationStatusData!.Status, revocationReason);
                                break;
                            case RevocationStatusType.Ocsp:
                                // An absent ocspResponse is passed to the decoder as an empty
                                // string; if decoding or the OcspResp constructor throws, the
                                // catch skips the entry.
                                var ocspResponseBytes = Common.Helpers.Base64Helper.Base64Decode(dataStatus!.RevocationStatusData!.OcspResponse ?? String.Empty);
#pragma warning disable 8604
                                revocationStatus = new OcspRevocationStatus(dataStatus.RevocationStatusData.Status, revocationReason, ocspResponseBytes);
#pragma warning restore 8604
                                break;
                            case RevocationStatusType.U2F:
                                // A missing credentialId becomes an empty string, matching the
                                // non-null CredentialId of U2FRevocationStatus.
                                revocationStatus = new U2FRevocationStatus(dataStatus!.RevocationStatusData!.Status, revocationReason, dataStatus.RevocationStatusData.CredentialId ?? String.Empty);
                                break;
                        }
                        // LevelOfAssurance falls back to the enum default when absent.
                        ret.Add(cert.Key, new CertificateStatus { RevocationStatus = revocationStatus, LevelOfAssurance = dataStatus?.LevelOfAssurance ?? default });
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Could not parse the certificate status response data: {message}", ex.Message);
                    }
                }
            }

            return ret;
        }
    }

    public class CrlRevocationStatus : RevocationStatus
    {
        public CrlRevocationStatus(CredentialStatus status, RevocationReason reason)
        {
            this.Status = status;
            this.Reason = reason;
        }
    }

    /// <summary>
    /// Parses the OCSP response bytes at construction, so bad bytes fail here rather than on later
    /// use; null bytes leave OcspResponse null.
    /// </summary>
    public class OcspRevocationStatus : RevocationStatus
    {
        public OcspResp? OcspResponse { get; set; }

        public OcspRevocationStatus(CredentialStatus status, RevocationReason reason, byte[]? ocspResponse)
        {
            this.Status = status;
            this.Reason = reason;
            this.OcspResponse = ocspResponse is null ? null : new OcspResp(ocspResponse);
        }
    }
}

namespace Common.Models.Api
{
    /// <summary>
    /// A message from the server to the card holder. DoNotShow is the holder's choice, kept on the
    /// client only.
    /// </summary>
    public class UserMessage
    {
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string? Title { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonIgnore]
        public bool DoNotShow { get; set; }
    }

    /// <summary>
    /// Fields missing from the JSON deserialize as false, which CheckVersionResult then copies as
    /// denials.
    /// </summary>
    public class VersionCheckResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("allowOsVersion")]
        public bool AllowOsVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("allowAppVersion")]
        public bool AllowAppVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("allowBiometrics")]
        public bool AllowBiometrics { get; set; }
    }

    /// <summary>
    /// The error body of the server: its messages and an optional sub-status with values.
    /// </summary>
    public class ExtendedApiError
    {
        [System.Text.Json.Serialization.JsonPropertyName("messages")]
        public string[]? Messages { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subStatus")]
        public ApiSubStatus? SubStatus { get; set; }
    }

    /// <summary>
    /// Code is a plain int, so a number with no ApiSubStatusCode member still deserializes; Values
    /// holds the strings that go with it.
    /// </summary>
    public class ApiSubStatus
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public int Code { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("values")]
        public string[]? Values { get; set; }
    }

    /// <summary>
    /// Type is nullable so an absent type reaches FromJson as null and takes its fallback; Status
    /// and Reason are not, so absent values become 0 of their enums. OcspResponse is base64 text,
    /// decoded only for the OCSP type.
    /// </summary>
    public class RevocationStatusData
    {
        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public RevocationStatusType? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public CredentialStatus Status { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("reason")]
        public RevocationReason Reason { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ocspResponse")]
        public string? OcspResponse { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("credentialId")]
        public string? CredentialId { get; set; }
    }

    public class RevocationStatusRequest
    {
        /// <summary>
        /// Base64 DER of each certificate.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("certificates")]
        public string[]? Certificates { get; set; }
    }

    public class RegistrationResponse : JsonData<RegistrationResponse>
    {
        [System.Text.Json.Serialization.JsonPropertyName("certificate")]
        public string? Certificate { get; set; }
    }

    /// <summary>
    /// CredentialId is never null when built by FromJson, which passes an empty string when the
    /// JSON lacks one.
    /// </summary>
    public class U2FRevocationStatus : RevocationStatus
    {
        public string CredentialId { get; set; }

        public U2FRevocationStatus(CredentialStatus status, RevocationReason reason, string credentialId)
        {
            this.Status = status;
            this.Reason = reason;
            this.CredentialId = credentialId;
        }
    }

    public class UpdatePinCodeResult
    {
        /// <summary>
        /// Defaults to BadParameters until a caller sets the real outcome.
        /// </summary>
        public UpdatePinResultCode ResultCode { get; set; } = UpdatePinResultCode.BadParameters;
    }
}
