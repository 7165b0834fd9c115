using System.Text.Json.Serialization;

namespace Common.Models
{
    /// <summary>
    /// Metadata about a certificate on the authenticator device. Added for use of out-of-band QR registration.
    /// </summary>
    public class CertMetaData
    {
        /// <summary>
        /// Unique id for the certificate. This is a required property and must be set before registration.
        /// </summary>
        [JsonPropertyName("credentialid")]
        public string? CredentialId { get; set; }

        /// <summary>
        /// User name for the certificate, for readability purposes.
        /// </summary>
        [JsonPropertyName("username")]
        public string UserName { get; set; }

        /// <summary>
        /// Issuer name for the certificate, for readability purposes.
        /// </summary>
        [JsonPropertyName("issuername")]
        public string IssuerName { get; set; }

        /// <summary>
        /// Issuer org for the certificate, for identification and trust verification purposes.
        /// </summary>
        [JsonPropertyName("issuerorg")]
        public string IssuerOrg { get; set; }

        /// <summary>
        /// issue date for the certificate.
        /// </summary>
        [JsonPropertyName("issuedate")]
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// expire date for the certificate.
        /// </summary>
        [JsonPropertyName("expiredate")]
        public DateTime ExpireDate { get; set; }

        /// <summary>
        /// This holds the app version string passed to the constructor.
        /// </summary>
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// serial number for the cert (device part)
        /// </summary>
        [JsonPropertyName("serialNumber")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// level of assurance for the cert (device part)
        /// </summary>
        [JsonPropertyName("levelOfAssurance")]
        public int LevelOfAssurance { get; set; }

        /// <summary>
        /// Instiantiate a CertMetaData with all props, for certificate registration
        /// </summary>
        public CertMetaData(string? credentialId, string userName, string issuerName, string issuerOrg, DateTime issueDate, DateTime expireDate, string appVersion, string serialNumber)
        {
            // LevelOfAssurance is not set here and stays 0 unless assigned afterwards.
            CredentialId = credentialId;
            UserName = userName;
            IssuerName = issuerName;
            IssuerOrg = issuerOrg;
            IssueDate = issueDate;
            ExpireDate = expireDate;
            AppVersion = appVersion;
            SerialNumber = serialNumber;
        }

        /// <summary>
        /// Serialize a CertMetaData object to a JSON string
        /// </summary>
        /// <returns>A JSON string representation</returns>
        public string ToJson()
        {
            return System.Text.Json.JsonSerializer.Serialize(this);
        }

        /// <summary>
        /// Deserialize a JSON string to a CertMetaData object
        /// </summary>
        /// <returns>The CertMetaData object</returns>
        public static CertMetaData? FromJson(string json)
        {
            // This returns null when the JSON text is the literal null.
            return System.Text.Json.JsonSerializer.Deserialize<CertMetaData>(json);
        }
    }
}
