/*
 * Sends a list of X.509 certificates to a backend revocation-status endpoint and wraps the reply
 * in an ApiResult. Each certificate is exported in DER form, base64-encoded and placed in a
 * request object, which is serialized to JSON and posted. A 200 reply is parsed into a dictionary
 * of CertificateStatus values keyed by string. Any other status leaves the payload null and takes
 * the first error message from the response body. The HTTP client and URL building come from the
 * ApiHandler base class.
 */
using Common.Helpers;
using Common.Models;
using Common.Models.Api;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Common.Api;

/// <summary>
/// API wrapper for the certificate status endpoints.
/// </summary>
public class ApiCertificateStatus : ApiHandler
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="httpClientHelper">HTTP client helper.</param>
    /// <param name="logger">Logger.</param>
    public ApiCertificateStatus(IHttpClientHelper httpClientHelper, ILogger logger) : base(httpClientHelper, logger)
    {
    }

    /// <summary>
    /// This call checks if there is a certificate that has been revoked
    /// </summary>
    /// <param name="x509Certificates">Certificates to check.</param>
    /// <returns>Task of <see cref="ApiResult"/> holding a <see cref="Dictionary{TKey, TValue}"/> of <see cref="CertificateStatus"/>.</returns>
    public async Task<ApiResult> CheckRevocationStatusAsync(List<X509Certificate2> x509Certificates)
    {
        var apiStatus = new ApiStatus();
        // Stays null unless the backend answers 200, so callers get a null payload on every error.
        Dictionary<string, CertificateStatus>? responseObject = null;
        HttpResponseMessage? httpResponse = null;

        var request = new RevocationStatusRequest();
        var encodedCertificates = new List<string>();
        foreach (var certificate in x509Certificates)
        {
            // A null encoding becomes an empty string, so the array keeps one entry per input
            // certificate, in input order.
            encodedCertificates.Add(Base64Helper.Base64Encode(certificate.Export(X509ContentType.Cert)) ?? string.Empty);
        }
        request.Certificates = encodedCertificates.ToArray();
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        logger.LogDebug("CheckRevocationStatusAsync, Calling backend");
        var uri = GetCompleteAuthenticationUrl("/api/certificate-status/v2/status");
        httpResponse = await client.PostAsync(uri, content);
        logger.LogDebug("Call complete");
        // Only exactly 200 counts as success; another 2xx code such as 204 goes to the error
        // branch.
        if (httpResponse.StatusCode == HttpStatusCode.OK)
        {
            var responseString = await httpResponse.Content.ReadAsStringAsync();
            responseObject = CertificateStatusData.FromJson(responseString);
            apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
            apiStatus.HttpStatusCode = httpResponse.StatusCode;
        }
        else
        {
            var errorResponse = await httpResponse.Content.ReadAsStringAsync();
            var apiErrorModel = JsonSerializer.Deserialize<ExtendedApiError>(errorResponse);
            apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
            apiStatus.HttpStatusCode = httpResponse.StatusCode;
            // A missing error model or an empty message list gives an empty message rather than
            // null.
            apiStatus.Message = apiErrorModel?.Messages?.FirstOrDefault() ?? string.Empty;
        }

        logger.LogDebug(apiStatus.ToString());
        return new ApiResult(apiStatus, responseObject);
    }
}
