using Common.Helpers;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace AuthenticationClient.Helpers;

/// <summary>
/// The client's view of a card's certificates: their FIDO2 credential ids (base64, as the
/// authentication service takes them) and the holder's name.
/// </summary>
public static class CertHelper
{
    public static ILogger? Logger { get; set; }

    public static string GetCredentialId(X509Certificate2 certificate)
    {
        return Base64Helper.Base64Encode(Fido2Helper.GetCredentialId(certificate))!;
    }

    /// <summary>The certificate whose credential id is given in base64 or base64url; null when none is.</summary>
    public static X509Certificate2? FindByCredentialId(IEnumerable<X509Certificate2> certificates, string credentialId)
    {
        var match = certificates.FirstOrDefault(certificate =>
            credentialId == GetCredentialId(certificate) || credentialId == Base64Helper.Base64UrlEncode(Fido2Helper.GetCredentialId(certificate)));
        if (match == null)
        {
            Logger?.LogDebug("No certificate has credential id {id}", credentialId);
        }
        return match;
    }
}
