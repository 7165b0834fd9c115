/*
 * Wraps three backend authentication calls (start, complete, cancel) over HTTP and turns each
 * response into an ApiResult, which pairs an ApiStatus with an untyped payload. Each method sends
 * one request, then branches on the HTTP status code to fill the status fields and, where the code
 * calls for it, the payload. The payload's type depends on the method and the status, so callers
 * must read the status before casting it. No state is kept between calls beyond the client and
 * logger inherited from ApiHandler.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;
using Microsoft.Extensions.Logging;

namespace Common.Api;

/// <summary>
/// The client and logger used below are not declared in this class, so they come from ApiHandler;
/// the constructor only forwards its arguments there.
/// </summary>
public class ApiAuthentication : ApiHandler
{
    public ApiAuthentication(IHttpClientHelper httpClientHelper, Microsoft.Extensions.Logging.ILogger logger) : base(httpClientHelper, logger)
    {
    }

    /// <summary>
    /// The payload depends on the response: request options on 200; null on 204; a bool on 401;
    /// false on a 500 that carries UnknownSessionId; the sub-status Values on a 403 that carries
    /// MissingRegistrationForCredentials; null in every other case.
    /// </summary>
    public async Task<ApiResult> CheckPendingRequestsAsync(List<string> credentialIds, string? autoStartToken, CancellationToken cancellationToken)
    {
        var status = new ApiStatus();
        object? callResult = null;

        AuthStartRequest request = new AuthStartRequest();
        // The ids are converted from standard base64 to base64url before they are sent, then
        // materialized into an array for the request body.
        var base64 = Helpers.Base64Helper.Base64UrlFromBase64Encode(credentialIds);
        request.CredentialIds = base64.ToArray();
        request.AutoStartToken = autoStartToken;

        HttpContent bodyContent = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");

        logger.LogDebug("CheckPendingRequestsAsync, Calling backend");
        // Nothing here catches exceptions, so network failures and cancellation from PostAsync
        // reach the caller. Any status code not listed below falls through to the default branch.
        var response = await client.PostAsync(GetCompleteAuthenticationUrl("/api/auth/v1/start"), bodyContent, cancellationToken);
        logger.LogDebug("Call complete");


        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                {
                    var apiData = await response.Content.ReadAsStringAsync();
                    // The raw JSON is parsed into PublicKeyCredentialRequestOptions, and that
                    // object becomes the payload the caller reads on success.
                    callResult = PublicKeyCredentialRequestOptions.FromJson(apiData);
                    status.StatusCode = ApiStatus.ApiStatusCode.Success;
                    status.HttpStatusCode = response.StatusCode;
                    break;
                }
            case HttpStatusCode.NoContent:
                {
                    //No content, which means that there are no pending authentication requests in cloud service.
                    status.StatusCode = ApiStatus.ApiStatusCode.Success;
                    status.HttpStatusCode = response.StatusCode;
                    break;
                }
            case HttpStatusCode.Unauthorized:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // This branch, like the other error branches except the default, deserializes
                    // without checking for an empty body, so an empty or non-JSON body makes
                    // Deserialize throw.
                    ExtendedApiError? clientError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = clientError?.Messages?.FirstOrDefault() ?? string.Empty;
                    // The payload is always a bool here. With a missing body object or sub-status,
                    // the null-conditional comparison is false, so the payload is true only when
                    // the sub-status code equals NonExistingEndpoint.
                    callResult = clientError?.SubStatus?.Code == (int)ApiStatus.ApiSubStatusCode.NonExistingEndpoint;
                    break;
                }
            case HttpStatusCode.InternalServerError:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    ExtendedApiError? serverError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = serverError?.Messages?.FirstOrDefault() ?? string.Empty;
                    // A 500 whose sub-status is UnknownSessionId is reported as 401 with payload
                    // false, so callers handle it the same way as an ordinary unauthorized
                    // response. Any other 500 keeps its code and leaves the payload null.
                    if (serverError?.SubStatus?.Code == (int)ApiStatus.ApiSubStatusCode.UnknownSessionId)
                    {
                        status.HttpStatusCode = HttpStatusCode.Unauthorized;
                        callResult = false;
                    }
                    break;
                }
            case HttpStatusCode.Forbidden:
                {
                    // Only this branch passes the cancellation token to ReadAsStringAsync.
                    var content = await response.Content.ReadAsStringAsync(cancellationToken);
                    ExtendedApiError? clientError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = clientError?.Messages?.FirstOrDefault() ?? string.Empty;

                    if (clientError?.SubStatus?.Code == (int)ApiStatus.ApiSubStatusCode.MissingRegistrationForCredentials)
                    {
                        // Only this 403 case sets SubStatusCode. The payload becomes the
                        // sub-status Values, which lets the caller see which credentials had no
                        // registration.
                        status.SubStatusCode = ApiStatus.ApiSubStatusCode.MissingRegistrationForCredentials;

                        callResult = clientError?.SubStatus?.Values;
                    }

                    break;
                }
            // A 400 or a 409 reports only the first error message; the payload stays null.
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.Conflict:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    ExtendedApiError? clientError = JsonSerializer.Deserialize<ExtendedApiError>(content);

                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = clientError?.Messages?.FirstOrDefault() ?? string.Empty;

                    break;
                }
            default:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // An empty body is checked before deserializing, so a response with no body
                    // yields an empty message instead of an exception.
                    ExtendedApiError? serverError = string.IsNullOrEmpty(content) ? null : JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = serverError?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
                }
        }

        // The final status is logged at debug level whichever branch ran.
        logger.LogDebug(status.ToString());
        return new ApiResult(status, callResult);
    }

    /// <summary>
    /// Posts the serialized assertion to the complete endpoint. The payload is always null, so the
    /// outcome is carried only by the status and its Message.
    /// </summary>
    public async Task<ApiResult> CompleteAuthRequestAsync(PublicKeyCredentialGet getOptions, CancellationToken cancellationToken)
    {
        var status = new ApiStatus();
        object? callResult = null;

        HttpContent bodyContent = new StringContent(JsonSerializer.Serialize(getOptions), Encoding.UTF8, "application/json");
        logger.LogDebug("CompleteAuthRequestAsync, Calling backend");
        var response = await client.PostAsync(GetCompleteAuthenticationUrl("/api/auth/v1/complete"), bodyContent, cancellationToken);
        logger.LogDebug("Call complete");

        switch (response.StatusCode)
        {
            // A 204 is read like a 200; its empty body gives no message.
            case HttpStatusCode.OK:
            case HttpStatusCode.NoContent:
                {
                    var apiData = await response.Content.ReadAsStringAsync();
                    // A 200 or 204 with an empty body gives a null response, so the message falls
                    // back to an empty string.
                    var messageResponse = string.IsNullOrEmpty(apiData) ? null : JsonSerializer.Deserialize<MessageResponse>(apiData);
                    status.StatusCode = ApiStatus.ApiStatusCode.Success;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = messageResponse?.Message ?? string.Empty;
                    break;
                }
            // These three codes are handled the same way as the default branch: the status is set
            // to error and takes the first message from the error body.
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.InternalServerError:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    ExtendedApiError? clientError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = clientError?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
                }
            default:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Unlike the default branch of the start call, this one does not check for an
                    // empty body before deserializing.
                    ExtendedApiError? serverError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = serverError?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
                }
        }

        logger.LogDebug(status.ToString());
        return new ApiResult(status, callResult);
    }

    /// <summary>
    /// Sends a GET to the cancel endpoint with the challenge in the query string. No cancellation
    /// token is used, and the payload is always null.
    /// </summary>
    public async Task<ApiResult> CancelAuthRequestAsync(string challenge)
    {
        var status = new ApiStatus();
        object? callResult = null;

        logger.LogDebug("CancelAuthRequestAsync, Calling backend");
        // The challenge is escaped before it is placed into the {0} placeholder, so base64
        // characters keep their meaning; for example "a+b/c=" becomes "a%2Bb%2Fc%3D".
        var response = await client.GetAsync(GetCompleteAuthenticationUrl("/api/auth/v1/cancel?challenge={0}", new[] { Uri.EscapeDataString(challenge) }));
        logger.LogDebug("Call complete");

        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                {
                    var apiData = await response.Content.ReadAsStringAsync();
                    // The body is deserialized without an empty check, so a 200 with no body would
                    // throw here rather than yield an empty message.
                    var messageResponse = JsonSerializer.Deserialize<MessageResponse>(apiData);
                    status.StatusCode = ApiStatus.ApiStatusCode.Success;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = messageResponse?.Message ?? string.Empty;
                    break;
                }
            case HttpStatusCode.InternalServerError:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    ExtendedApiError? serverError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = serverError?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
                }
            // Apart from the HTTP code it records, this branch is handled the same way as the 500
            // branch above.
            default:
                {
                    var content = await response.Content.ReadAsStringAsync();
                    ExtendedApiError? serverError = JsonSerializer.Deserialize<ExtendedApiError>(content);
                    status.StatusCode = ApiStatus.ApiStatusCode.Error;
                    status.HttpStatusCode = response.StatusCode;
                    status.Message = serverError?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
                }
        }

        logger.LogDebug(status.ToString());
        return new ApiResult(status, callResult);
    }
}
