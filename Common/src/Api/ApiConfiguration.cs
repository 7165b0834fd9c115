/*
 * Wraps three GET calls to a backend: an app version validity check, a client configuration fetch
 * by hash, and a platform message list. Each method percent-escapes its arguments and builds the
 * URL with the inherited GetCompleteConfigurationUrl. It sends the request with the inherited
 * client and packs an ApiStatus and an optional payload into an ApiResult. On 200 the payload is
 * the deserialized body. On any other status the payload stays null and the status message is the
 * first entry of an ExtendedApiError body, or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Models.Api;
using Microsoft.Extensions.Logging;

namespace Common.Api;

public class ApiConfiguration : ApiHandler {
	public ApiConfiguration(IHttpClientHelper httpClientHelper, ILogger logger, string baseUrl) :
		base(httpClientHelper, logger) {
		// Assigned after the base constructor has run, so it is set before any request method can
		// be called.
		this.baseUrl = baseUrl;
	}

	public async Task<ApiResult> CheckVersionInfo(string appVersion, string osVersion, string osType, string deviceType,
		string deviceModel) {
		var status = new ApiStatus();
		object? result = null;
		// Escaping keeps a value such as "Model X & Y" from splitting the query string: it becomes
		// "Model%20X%20%26%20Y". The array order must match placeholders {0} to {4} in the URL
		// template.
		var encode = new[] {
			Uri.EscapeDataString(appVersion),
			Uri.EscapeDataString(osVersion),
			Uri.EscapeDataString(osType),
			Uri.EscapeDataString(deviceType),
			Uri.EscapeDataString(deviceModel)
		};
		logger.LogDebug("CheckVersionInfo, Calling backend");

		var url = GetCompleteConfigurationUrl("/api/version-check/v2/valid?appVersion={0}&osVersion={1}&osType={2}&deviceType={3}&deviceModel={4}", encode);
		var responseMessage = await client.GetAsync(url);

		logger.LogDebug($"Call complete");
		// Only 200 counts as success. The listed error codes and the default branch set the same
		// fields, so every other status ends as Error.
		switch (responseMessage.StatusCode) {
			case HttpStatusCode.OK:
				// A body of the JSON literal null deserializes to null, and the status is still
				// Success, so callers can get Success with a null result.
				result = JsonSerializer.Deserialize<VersionCheckResponse>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Success;
				status.HttpStatusCode = responseMessage.StatusCode;
				break;
			case HttpStatusCode.BadRequest:
			case HttpStatusCode.NotFound:
			case HttpStatusCode.InternalServerError:
				// A non-JSON or empty error body makes Deserialize throw a JsonException, which
				// propagates to the caller instead of becoming an Error status.
				var errorResult = JsonSerializer.Deserialize<ExtendedApiError>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Error;
				status.HttpStatusCode = responseMessage.StatusCode;
				status.Message = errorResult?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
			default:
				var errorResultDefault = JsonSerializer.Deserialize<ExtendedApiError>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Error;
				status.HttpStatusCode = responseMessage.StatusCode;
				status.Message = errorResultDefault?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
		}

		logger.LogDebug(status.ToString());
		return new ApiResult(status, result);
	}

	public async Task<ApiResult> GetConfiguration(string hashValue) {
		var status = new ApiStatus();
		object? result = null;
		// Null or whitespace-only input becomes empty, giving a URL ending in "hash=". Other
		// values are trimmed before escaping, so " ab12 " is sent as "ab12".
		hashValue = string.IsNullOrWhiteSpace(hashValue) ? "" : hashValue.Trim();
		var encode = new[] {
			Uri.EscapeDataString(hashValue)
		};
		logger.LogDebug("GetConfiguration, Calling backend");
		var url = GetCompleteConfigurationUrl("/api/client-configuration/v2/config?hash={0}", encode);
		var responseMessage = await client.GetAsync(url);

		logger.LogDebug($"Call complete");
		switch (responseMessage.StatusCode) {
			case HttpStatusCode.OK:
				// The payload is a ConfigurationContainer, so callers must cast the result object
				// to that type.
				result = JsonSerializer.Deserialize<ConfigurationContainer>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Success;
				status.HttpStatusCode = responseMessage.StatusCode;
				break;
			case HttpStatusCode.BadRequest:
			case HttpStatusCode.NotFound:
			case HttpStatusCode.InternalServerError:
				var errorResult = JsonSerializer.Deserialize<ExtendedApiError>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Error;
				status.HttpStatusCode = responseMessage.StatusCode;
				status.Message = errorResult?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
			default:
				var errorResultDefault = JsonSerializer.Deserialize<ExtendedApiError>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Error;
				status.HttpStatusCode = responseMessage.StatusCode;
				status.Message = errorResultDefault?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
		}

		logger.LogDebug(status.ToString());
		return new ApiResult(status, result);
	}
	
	public async Task<ApiResult> GetMessages(string osPlatform) {
		var status = new ApiStatus();
		object? result = null;
		var encode = new[] {
			Uri.EscapeDataString(osPlatform.ToUpper())
		};
		logger.LogDebug("GetMessages, Calling backend");
		var url = GetCompleteConfigurationUrl("/api/client-messages/v1/messages?platform={0}", encode);
		var responseMessage = await client.GetAsync(url);

		logger.LogDebug($"Call complete");
		switch (responseMessage.StatusCode) {
			case HttpStatusCode.OK:
				// The body is expected to be a JSON array and is returned as a List of
				// UserMessage.
				result = JsonSerializer.Deserialize<List<UserMessage>>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Success;
				status.HttpStatusCode = responseMessage.StatusCode;
				break;
			// Only 500 is listed here. A 400 or 404 takes the default branch, which handles it the
			// same way.
			case HttpStatusCode.InternalServerError:
				var errorResult = JsonSerializer.Deserialize<ExtendedApiError>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Error;
				status.HttpStatusCode = responseMessage.StatusCode;
				status.Message = errorResult?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
			default:
				var errorResultDefault = JsonSerializer.Deserialize<ExtendedApiError>(await responseMessage.Content.ReadAsStringAsync());
				status.StatusCode = ApiStatus.ApiStatusCode.Error;
				status.HttpStatusCode = responseMessage.StatusCode;
				status.Message = errorResultDefault?.Messages?.FirstOrDefault() ?? string.Empty;
				break;
		}

		// The status is logged before returning, so debug logs show the outcome of every call that
		// got a response.
		logger.LogDebug(status.ToString());
		return new ApiResult(status, result);
	}
}
