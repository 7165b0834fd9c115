using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common.Models;

namespace Common.Services;

/// <summary>
/// Provides methods for checking the validity and revocation status of X.509 certificates
/// </summary>
/// <remarks>The <see cref="ICertificateService"/> interface defines methods for managing and validating X.509
/// certificates, including their revocation status. Implementations of this interface are responsible for interacting
/// with external certificate authorities or revocation lists to determine the status of certificates. This is
/// typically used in applications that require certificate validation, such as secure communication
/// or identity verification systems</remarks>
public interface ICertificateService
{
    /// <summary>
    /// Checks the revocation status of a collection of X.509 certificates
    /// </summary>
    /// <remarks>This method asynchronously verifies whether each certificate in the provided collection
    /// has been revoked. The revocation status is determined based on the Online Certificate Status Protocol (OCSP) or
    /// Certificate Revocation Lists (CRL), depending on the configuration of the underlying service. Ensure that the
    /// provided certificates are properly initialized and valid, as invalid certificates may result in undefined
    /// behavior</remarks>
    /// <param name="x509Certificates">A list of X.509 certificates to be checked for their revocation status. Cannot be null or empty.</param>
    /// <returns>A dictionary where each key is the subject name of a certificate, and the value is the corresponding
    /// <see cref="CertificateStatus"/> indicating whether the certificate is valid, revoked, or its status is unknown</returns>
    Task<Dictionary<string, CertificateStatus>> CheckRevocationStatusAsync(List<X509Certificate2> x509Certificates);
}
