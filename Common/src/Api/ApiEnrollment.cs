/*
 * Sends the two enrollment calls to the national authentication server and turns each HTTP reply
 * into an ApiResult holding a status and a payload. ValidateActivationCodeAsync posts a person
 * identifier and activation code to the connect endpoint and, on 200, returns FIDO2 credential
 * creation options. ActivateCertificateAsync posts a created credential to the activate endpoint
 * and, on 200, returns the certificate from the registration response. Both build their URLs
 * through ApiHandler, which also records the server for error reporting. Network and cancellation
 * exceptions from PostAsync are not caught here and leave the method.
 */
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;
using Fido2NetLib;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Common.Api;

public class ApiEnrollment : ApiHandler
{
    public ApiEnrollment(IHttpClientHelper httpClientHelper, ILogger logger) : base(httpClientHelper, logger)
    {
    }

    /// <summary>
    /// Any non-200 status, not only 400, takes the error path with a null payload, so callers must
    /// check StatusCode before casting the result to CredentialCreateOptions.
    /// </summary>
    public async Task<ApiResult> ValidateActivationCodeAsync(string personId, string activationCode, CancellationToken cancellationToken)
    {
        ApiStatus status = new();
        object? result = null;
        HttpResponseMessage? httpResponseMessage;

        // The using declaration disposes the request body when the method returns, after the
        // response has been read.
        using var requestBody = new StringContent(JsonSerializer.Serialize(new RaConnectRequest
        {
            PersonIdentifier = personId,
            ActivationCode = activationCode
        }),
            System.Text.Encoding.UTF8, "application/json");

        logger.LogDebug("ValidateActivationCodeAsync, Calling backend");
        var uri = GetCompleteEnrollmentUrl("/api/ra/v1/connect");
        httpResponseMessage = await client.PostAsync(uri, requestBody, cancellationToken);

        logger.LogDebug("Call complete");

        switch (httpResponseMessage.StatusCode)
        {
            case System.Net.HttpStatusCode.OK:
                {
                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    result = CredentialCreateOptions.FromJson(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Success;
                    status.HttpStatusCode = httpResponseMessage.StatusCode;
                }
                break;
            case System.Net.HttpStatusCode.BadRequest:
            default:
                {
                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    // An empty body skips parsing, giving an Error with an empty message and
                    // sub-status 0; a body that is not valid JSON makes Deserialize throw
                    // JsonException, which leaves the method.
                    var extendedApiError = string.IsNullOrEmpty(content) ? null : JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = httpResponseMessage.StatusCode;
                    // An error body without a sub-status leaves the sub-status at its default.
                    status.SubStatusCode = (ApiStatus.ApiSubStatusCode)(extendedApiError?.SubStatus?.Code ?? 0);
                    // Only the first server message is kept; with no messages the message is an
                    // empty string.
                    status.Message = extendedApiError?.Messages?.FirstOrDefault() ?? string.Empty;
                }
                break;
        }

        logger.LogDebug(status.ToString());

        return new ApiResult(status, result);
    }

    /// <summary>
    /// On success the payload is only the certificate object, and the rest of the registration
    /// response is dropped.
    /// </summary>
    public async Task<ApiResult> ActivateCertificateAsync(PublicKeyCredentialCreate createOptions, CancellationToken cancellationToken)
    {
        ApiStatus status = new();
        object? result = null;
        HttpResponseMessage? httpResponseMessage;

        using var requestBody = new StringContent(JsonSerializer.Serialize(createOptions), System.Text.Encoding.UTF8, "application/json");

        logger.LogDebug("ActivateCertificateAsync, Calling backend");
        var uri = GetCompleteActivationUrl("/api/ra/v1/activate");
        httpResponseMessage = await client.PostAsync(uri, requestBody, cancellationToken);

        logger.LogDebug("Call complete");

        switch (httpResponseMessage.StatusCode)
        {
            case System.Net.HttpStatusCode.OK:
                {
                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    // If FromJson yields null, the status is still Success but the payload is
                    // null.
                    result = RegistrationResponse.FromJson(content)?.Certificate;
                    status.StatusCode = ApiStatus.ApiStatusCode.Success;
                    status.HttpStatusCode = httpResponseMessage.StatusCode;
                }
                break;
            case System.Net.HttpStatusCode.BadRequest:
            case System.Net.HttpStatusCode.Unauthorized:
            case System.Net.HttpStatusCode.TooManyRequests:
            case System.Net.HttpStatusCode.InternalServerError:
                {
                    // Unlike the connect call, errors here set no sub-status, so it keeps whatever
                    // default new ApiStatus gave it.
                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    var extendedApiError = string.IsNullOrEmpty(content) ? null : JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = httpResponseMessage.StatusCode;
                    status.Message = extendedApiError?.Messages?.FirstOrDefault() ?? string.Empty;
                }
                break;
            // Any other status is read the same way.
            default:
                {
                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    var extendedApiError = !string.IsNullOrEmpty(content) ? JsonSerializer.Deserialize<ExtendedApiError>(content) : null;
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = httpResponseMessage.StatusCode;
                    status.Message = extendedApiError?.Messages?.FirstOrDefault() ?? string.Empty;
                };
                break;
        }

        logger.LogDebug(status.ToString());

        return new ApiResult(status, result);
    }
}
