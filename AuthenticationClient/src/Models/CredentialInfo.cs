using System;
using System.Security.Cryptography.X509Certificates;
using Common.Models;
using Tokens.Models;

namespace AuthenticationClient.Models
{
    /// <summary>
    /// Represents a credential.
    /// Contains additional information required when this client app communicates with other services/client apps.
    /// </summary>
    public class CredentialInfo
    {
        /// <summary>
        /// A data holder only, with no validation: fields may be null or default.
        /// </summary>
        public string SubjectName { get; set; }
        public string IssuerName { get; set; }
        public string PersonIdentifier { get; set; }
        public string Organisation { get; set; }

        public DateTime CreatedDate { get; set; }
        public DateTime ExpireDate { get; set; }

        public CertificateStatus Status { get; set; }

        public PinType PinType { get; set; }

        public string Thumbprint { get; set; }

        public X509Certificate2 Certificate { get; set; }
    }
}
