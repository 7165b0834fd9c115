using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace Common.Helpers;

/// <summary>
/// Reads certificates from base64 text and names from their subject and issuer.
/// </summary>
public static class CertificateHelper
{
    private const string SerialNumberOid = "2.5.4.5";
    private const string OrganizationOid = "2.5.4.10";

    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Takes the base64 DER of a certificate; line breaks and PEM armour are ignored.
    /// </summary>
    public static X509Certificate2 GetCertificateFromString(string certificate)
    {
        var base64 = string.Concat(certificate.Split('\n').Where(line => !line.StartsWith("-----")));
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));
    }

    public static string GetCommonName(X509Certificate2 certificate)
    {
        return certificate.GetNameInfo(X509NameType.SimpleName, false);
    }

    /// <summary>
    /// The subject's common name and the issuer's common name.
    /// </summary>
    public static (string CommonName, string Issuer) GetCommonNameAndIssuer(X509Certificate2 certificate)
    {
        return (GetCommonName(certificate), certificate.GetNameInfo(X509NameType.SimpleName, true));
    }

    /// <summary>
    /// The personal identity number, kept in the subject's serialNumber; null when there is none.
    /// </summary>
    public static string? GetPersonIdentifier(X509Certificate2 certificate)
    {
        return GetSubjectValue(certificate, SerialNumberOid);
    }

    public static string? GetOrganizationName(X509Certificate2 certificate)
    {
        return GetSubjectValue(certificate, OrganizationOid);
    }

    private static string? GetSubjectValue(X509Certificate2 certificate, string oid)
    {
        foreach (var name in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            if (name.GetSingleElementType().Value == oid)
            {
                return name.GetSingleElementValue();
            }
        }
        Logger?.LogDebug("Certificate subject has no {oid}: {subject}", oid, certificate.Subject);
        return null;
    }
}
