/*
 * Shared base for the API clients: it holds the HttpClient and logger, builds request URLs and
 * classifies transport exceptions into a reason and a user message. The server URL, transaction id
 * and last-used URL are static, so every handler instance in the process shares them, and each URL
 * builder overwrites LastUsedServerUrl. CurrentTransactionId must be set before a handler is
 * constructed, because the constructor is the only place it is copied into the client's
 * correlation header. GetExceptionReason reports LastUsedServerUrl, so it names the server of the
 * most recent URL built by any handler.
 */
using Common.Helpers;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace Common.Api;

public abstract class ApiHandler
{
    public enum ApiExceptionReason
    {
        Timeout,
        ServerConnectError,
        Canceled,
        Unknown
    }

    private const string HeaderCorrelationId = "correlationId";

    private const string ApiTimeout = "A timeout occurred while connecting to the server";
    private const string ApiServerConnectError = "An error occurred while connecting to the server";
    private const string ApiCanceled = "The connection to the server was interrupted";
    private const string ApiUnknown = "An unknown error has occurred while communicating with the server.\n({0})";


    /// <summary>
    /// Plain string concatenation joins this with each path, so no slash is added or removed; a
    /// base ending in / plus "/api/ra/v1/connect" gives a double slash.
    /// </summary>
    public static string NationalAuthenticationServerUrl { get; set; } = string.Empty;

    public static string LastUsedServerUrl { get; set; } = string.Empty;

    public static string CurrentTransactionId { get; set; } = string.Empty;

    protected HttpClient client;

    protected ILogger logger;

    /// <summary>
    /// Only the configuration URL builders use this, and it stays empty unless a subclass assigns
    /// it, which leaves those URLs as the bare path.
    /// </summary>
    protected string baseUrl = string.Empty;

    public ApiHandler(IHttpClientHelper httpClientHelper, ILogger logger)
    {
        client = httpClientHelper.HttpClient;
        this.logger = logger;
        // The header is set on the shared client's default headers, replacing an earlier one. It
        // then goes with every later request made through that client.
        client.DefaultRequestHeaders.Remove(HeaderCorrelationId);
        if (!string.IsNullOrEmpty(CurrentTransactionId))
        {
            client.DefaultRequestHeaders.Add(HeaderCorrelationId, CurrentTransactionId);
        }
    }

    protected string GetCompleteEnrollmentUrl(string apiUrl)
    {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return NationalAuthenticationServerUrl + apiUrl;
    }

    protected string GetCompleteActivationUrl(string apiUrl)
    {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return NationalAuthenticationServerUrl + apiUrl;
    }

    protected string GetCompleteAuthenticationUrl(string apiUrl)
    {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return NationalAuthenticationServerUrl + apiUrl;
    }

    /// <summary>
    /// The whole URL, base included, goes through string.Format, and the string[] binds as the
    /// object[] argument list. So "/x/{0}" with ["7"] yields base + "/x/7", and a brace in the base
    /// would be read as a format item.
    /// </summary>
    protected string GetCompleteAuthenticationUrl(string apiUrl, string[] parameters)
    {
        var url = GetCompleteAuthenticationUrl(apiUrl);
        return string.Format(url, parameters);
    }

    protected string GetCompleteConfigurationUrl(string apiUrl)
    {
        LastUsedServerUrl = baseUrl;
        return baseUrl + apiUrl;
    }

    protected string GetCompleteConfigurationUrl(string apiUrl, string[] parameters)
    {
        var url = GetCompleteConfigurationUrl(apiUrl);
        return string.Format(url, parameters);
    }

    protected string GetCompletePinUrl(string apiUrl)
    {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return NationalAuthenticationServerUrl + apiUrl;
    }

    public string GetBaseUri()
    {
        Uri uri = new Uri(NationalAuthenticationServerUrl);
        return uri.GetLeftPart(UriPartial.Authority);
    }

    public static (ApiExceptionReason reason, string Error, string ServerUrl) GetExceptionReason(Exception ex)
    {
        // Case order matters: the guarded TaskCanceledException cases must come before the bare
        // one, which catches plain cancellations such as a canceled token.
        switch (ex)
        {
            case TaskCanceledException tce when tce.InnerException is IOException or TimeoutException:
                return (ApiExceptionReason.Timeout, ApiTimeout, LastUsedServerUrl);

            case TaskCanceledException tce when tce.InnerException is SocketException se:
                switch (se.SocketErrorCode)
                {
                    case SocketError.TimedOut:
                        return (ApiExceptionReason.Timeout, ApiTimeout, LastUsedServerUrl);
                    default:
                        return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);
                }

            case TaskCanceledException:
                return (ApiExceptionReason.Canceled, ApiCanceled, LastUsedServerUrl);

            case HttpRequestException hre when hre.InnerException is SocketException ie:
                switch (ie.SocketErrorCode)
                {
                    case SocketError.TimedOut:
                        return (ApiExceptionReason.Timeout, ApiTimeout, LastUsedServerUrl);
                    default:
                        return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);
                }

            case HttpRequestException:
                return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);

            case InvalidOperationException:
                return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);

            default:
                // A null ex matches no type pattern and reaches this default, and formatting its
                // null message leaves the parentheses empty.
                return (ApiExceptionReason.Unknown, string.Format(ApiUnknown, ex?.Message), LastUsedServerUrl);
        }
    }
}
