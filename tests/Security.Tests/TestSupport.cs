using Common.Helpers;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Certificates and keys made for a test, and small fakes of the outside the code talks to.
/// </summary>
public static class TestSupport
{
    /// <summary>
    /// Each call makes a fresh RSA-2048 key and a self-signed certificate that carries its private
    /// key; validity starts a day back, so it is valid at once, and lasts a year.
    /// </summary>
    public static X509Certificate2 CreateCertificate(string subject = "CN=Test Holder, O=Test Org, SERIALNUMBER=197001011234")
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    }

    public static bool VerifiesWith(X509Certificate2 certificate, byte[] data, byte[] signature)
    {
        // RSA PKCS#1 v1.5 over SHA-256, the same scheme CertificateSignatureHelper signs with and
        // COSE algorithm -257 names.
        return certificate.GetRSAPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}

/// <summary>Signs with the private key of a test certificate.</summary>
public class CertificateSignatureHelper(X509Certificate2 certificate) : ISignatureHelper
{
    /// <summary>
    /// Signs with SHA-256 and PKCS#1 v1.5 padding, so the signatures check with
    /// TestSupport.VerifiesWith.
    /// </summary>
    public Task<byte[]> SignAsync(byte[] signData) =>
        Task.FromResult(certificate.GetRSAPrivateKey()!.SignData(signData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    public bool Verify(byte[] signedData, byte[] signature) => TestSupport.VerifiesWith(certificate, signedData, signature);
}

/// <summary>An HTTP client whose server is a function of the request.</summary>
public class FakeHttpClientHelper(Func<HttpRequestMessage, HttpResponseMessage> server) : IHttpClientHelper
{
    /// <summary>
    /// Every request sent through any HttpClient this helper hands out, in sending order; tests
    /// read request bodies from it.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = new();

    private readonly Func<HttpRequestMessage, HttpResponseMessage> server = server;

    /// <summary>
    /// Each get builds a new HttpClient, but all of them feed the same Requests list and server
    /// function.
    /// </summary>
    public HttpClient HttpClient => new(new Handler(this));

    /// <summary>
    /// The trust list methods do nothing, since the handler answers in process and opens no TLS
    /// connection.
    /// </summary>
    public void ClearSslTrustList() { }

    public void SetSslTrustList(List<string> certStrings) { }

    private class Handler(FakeHttpClientHelper owner) : HttpMessageHandler
    {
        /// <summary>
        /// Records the request and answers at once with the server function's response.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            owner.Requests.Add(request);
            return Task.FromResult(owner.server(request));
        }
    }

    /// <summary>
    /// A response with the given status and a UTF-8 JSON body.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode code, string json) =>
        new(code) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

/// <summary>The relying party's side of the server stand-in, and what it shows of its state.</summary>
public static class RelyingParty
{
    public const string Server = "http://127.0.0.1:5123";
    /// <summary>
    /// One HttpClient serves all calls; the paths below are relative to Server.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(Server) };

    public static (string OrderRef, string AutoStartToken) CreateOrder(string personIdentifier, string organization, string message, bool sign = false)
    {
        // Blocks on the call and reads orderRef and autoStartToken from the returned JSON.
        var response = Http.PostAsync("/rp/v1/orders", JsonContent.Create(new { personIdentifier, organization, message, sign })).Result;
        var order = JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
        return ((string)order["orderRef"]!, (string)order["autoStartToken"]!);
    }

    public static string OrderStatus(string orderRef) => (string)Order(orderRef)["status"]!;

    /// <summary>The certificate a completed order was signed with.</summary>
    public static string OrderCertificate(string orderRef) => (string)Order(orderRef)["certificate"];

    /// <summary>
    /// Fetches an order's JSON; OrderStatus and OrderCertificate each call it, so each makes its
    /// own request.
    /// </summary>
    private static JsonNode Order(string orderRef) => JsonNode.Parse(Http.GetStringAsync($"/rp/v1/orders/{orderRef}").Result)!;

    /// <summary>
    /// Lists the credential ids the server holds for a person, from the credentialId field of each
    /// array item.
    /// </summary>
    public static List<string> Credentials(string personIdentifier) =>
        JsonNode.Parse(Http.GetStringAsync($"/rp/v1/credentials?personIdentifier={personIdentifier}").Result)!.AsArray().Select(c => (string)c!["credentialId"]!).ToList();

    public static void DeleteCredentials(string personIdentifier) => Http.DeleteAsync($"/rp/v1/credentials?personIdentifier={personIdentifier}").Wait();

    /// <summary>
    /// A POST marks the certificate's thumbprint as revoked; a DELETE lifts the mark.
    /// </summary>
    public static void Revoke(X509Certificate2 certificate, bool revoked = true) =>
        (revoked ? Http.PostAsync($"/rp/v1/revocations/{certificate.Thumbprint}", null) : Http.DeleteAsync($"/rp/v1/revocations/{certificate.Thumbprint}")).Wait();
}
