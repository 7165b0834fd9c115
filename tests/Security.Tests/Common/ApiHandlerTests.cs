/*
 * Checks how ApiHandler.GetExceptionReason sorts transport failures into reasons, and how the API
 * clients turn replies without a body, or with an error body, into an ApiStatus. The theory table
 * pairs each exception shape with its expected reason. Per the table, a cancellation wrapping an
 * IOException or a timed-out socket means Timeout, a refused socket means ServerConnectError, and
 * a cancellation with no inner exception means Canceled. Among the other shapes, only
 * FormatException maps to Unknown.
 */
using Common.Api;
using Common.Models.Api;
using Common.Models.Fido2;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Net.Sockets;

namespace Security.Tests.Common;

public class ApiHandlerTests
{
    public static TheoryData<Exception, ApiHandler.ApiExceptionReason> Exceptions => new()
    {
        { new TaskCanceledException("t", new IOException()), ApiHandler.ApiExceptionReason.Timeout },
        { new TaskCanceledException("t", new SocketException((int)SocketError.TimedOut)), ApiHandler.ApiExceptionReason.Timeout },
        { new TaskCanceledException("t", new SocketException((int)SocketError.ConnectionRefused)), ApiHandler.ApiExceptionReason.ServerConnectError },
        { new TaskCanceledException(), ApiHandler.ApiExceptionReason.Canceled },
        { new HttpRequestException("h", new SocketException((int)SocketError.TimedOut)), ApiHandler.ApiExceptionReason.Timeout },
        { new HttpRequestException("h", new SocketException((int)SocketError.ConnectionRefused)), ApiHandler.ApiExceptionReason.ServerConnectError },
        { new HttpRequestException("h"), ApiHandler.ApiExceptionReason.ServerConnectError },
        { new InvalidOperationException(), ApiHandler.ApiExceptionReason.ServerConnectError },
        { new FormatException("odd"), ApiHandler.ApiExceptionReason.Unknown },
    };

    [Theory]
    [MemberData(nameof(Exceptions))]
    public void ExceptionReasons(Exception exception, ApiHandler.ApiExceptionReason reason)
    {
        // LastUsedServerUrl is static, so it is set first and must come back in the result. Only
        // Unknown results are expected to carry the exception's message.
        ApiHandler.LastUsedServerUrl = "http://127.0.0.1:1";
        var result = ApiHandler.GetExceptionReason(exception);
        Assert.Equal(reason, result.reason);
        Assert.Equal("http://127.0.0.1:1", result.ServerUrl);
        if (reason == ApiHandler.ApiExceptionReason.Unknown)
        {
            Assert.Contains("odd", result.Error);
        }
    }

    [Fact]
    public async Task RepliesWithoutBodyOrSubStatusGiveTheirStatus()
    {
        // The clients build request URLs from this static server URL. A 204 reply with no body
        // must count as Success, and a 400 reply with a messages array must give Error, the status
        // code and the message "bad".
        ApiHandler.NationalAuthenticationServerUrl = RelyingParty.Server;
        var completed = await new ApiAuthentication(new FakeHttpClientHelper(_ => new HttpResponseMessage(HttpStatusCode.NoContent)), NullLogger.Instance)
            .CompleteAuthRequestAsync(new PublicKeyCredentialGet(), CancellationToken.None);
        var refused = await new ApiEnrollment(new FakeHttpClientHelper(_ => FakeHttpClientHelper.Json(HttpStatusCode.BadRequest, """{"messages":["bad"]}""")), NullLogger.Instance)
            .ValidateActivationCodeAsync("197001011234", "code", CancellationToken.None);

        Assert.Equal(ApiStatus.ApiStatusCode.Success, completed.ApiStatus.StatusCode);
        Assert.Equal((ApiStatus.ApiStatusCode.Error, HttpStatusCode.BadRequest, "bad"), (refused.ApiStatus.StatusCode, refused.ApiStatus.HttpStatusCode, refused.ApiStatus.Message));
    }
}
