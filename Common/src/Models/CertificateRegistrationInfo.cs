using Common.Models.Fido2;
using System.Security.Cryptography.X509Certificates;

namespace Common.Models
{
    /// <summary>
    /// Holds info about an unregistered client-device-bound certificate and its authentication request
    /// </summary>
    public class CertificateRegistrationInfo
    {
        /// <summary>
        /// Authentication request to be used to register the certificate
        /// </summary>
        public PublicKeyCredentialRequestOptions? RelatedAuthenticationRequest { get; set; }

        /// <summary>
        /// List of certificates connected to the related authentication request
        /// </summary>
        public List<X509Certificate2>? UnregisteredCertificates { get; set; }
    }
}
