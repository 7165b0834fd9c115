using Common.Helpers;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Certificates and keys made for a test, and small fakes of the outside the code talks to.
/// </summary>
public static class TestSupport
{
    public static X509Certificate2 CreateCertificate(string subject = "CN=Test Holder, O=Test Org, SERIALNUMBER=197001011234")
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    public static bool VerifiesWith(X509Certificate2 certificate, byte[] data, byte[] signature)
    {
        return certificate.GetRSAPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}

/// <summary>Signs with the private key of a test certificate.</summary>
public class CertificateSignatureHelper(X509Certificate2 certificate) : ISignatureHelper
{
    public Task<byte[]> SignAsync(byte[] signData) =>
        Task.FromResult(certificate.GetRSAPrivateKey()!.SignData(signData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    public bool Verify(byte[] signedData, byte[] signature) => TestSupport.VerifiesWith(certificate, signedData, signature);
}

/// <summary>An HTTP client whose server is a function of the request.</summary>
public class FakeHttpClientHelper(Func<HttpRequestMessage, HttpResponseMessage> server) : IHttpClientHelper
{
    public List<HttpRequestMessage> Requests { get; } = new();

    private readonly Func<HttpRequestMessage, HttpResponseMessage> server = server;

    public HttpClient HttpClient => new(new Handler(this));

    public void ClearSslTrustList() { }

    public void SetSslTrustList(List<string> certStrings) { }

    private class Handler(FakeHttpClientHelper owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            owner.Requests.Add(request);
            return Task.FromResult(owner.server(request));
        }
    }

    public static HttpResponseMessage Json(HttpStatusCode code, string json) =>
        new(code) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}
