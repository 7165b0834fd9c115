using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Common.Helpers;

namespace AuthenticationClient.Helpers;

/// <summary>
/// One HttpClient for the whole app. An HTTPS server certificate is accepted when it validates, or
/// when it is one of the trusted certificates (base64 DER) the configuration lists.
/// </summary>
public class HttpClientHelper : IHttpClientHelper
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private readonly HashSet<string> trustList = new();

    public HttpClient HttpClient { get; }

    public HttpClientHelper()
    {
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = IsTrusted };
        HttpClient = new HttpClient(handler) { Timeout = RequestTimeout };
    }

    public void ClearSslTrustList()
    {
        lock (trustList) trustList.Clear();
    }

    public void SetSslTrustList(List<string> certStrings)
    {
        lock (trustList)
        {
            trustList.Clear();
            trustList.UnionWith(certStrings.Select(certificate => CertificateHelper.GetCertificateFromString(certificate).Thumbprint));
        }
    }

    private bool IsTrusted(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }
        lock (trustList) return certificate != null && trustList.Contains(certificate.Thumbprint);
    }
}
