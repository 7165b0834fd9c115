/*
 * Exercises AuthenticationService.CheckPendingRequestsAsync against a FakeHttpClientHelper whose
 * canned JSON or status decides the outcome. One test checks that a session response's extensions
 * and correlation id are parsed and exposed, and how credential ids are sent in the request. The
 * other checks how a 403 with a sub-status, a 204 and an empty id list are reported. Both tests
 * point ApiHandler's static server URL at RelyingParty.Server first.
 */
using Common.Api;
using Common.Helpers;
using Common.Models.Fido2;
using Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Text;

namespace Security.Tests.Common;

public class AuthenticationServiceTests
{
    /// <summary>
    /// Base64url-encodes the UTF-8 bytes of a JSON text, the form the oobauth and oobsign extension
    /// values take in the options below.
    /// </summary>
    private static string Encoded(string json) => Base64Helper.Base64UrlEncode(Encoding.UTF8.GetBytes(json))!;

    [Fact]
    public async Task SessionExtensionsAndTransactionIdAreRead()
    {
        ApiHandler.NationalAuthenticationServerUrl = RelyingParty.Server;
        // The oobauth and oobsign values are base64url-encoded JSON objects, while correlationId
        // is plain text; all three sit in the options' extensions object.
        var options = "{\"challenge\":\"AQID\",\"rpId\":\"127.0.0.1\",\"extensions\":{"
            + $"\"oobauth\":\"{Encoded("{\"organization\":\"Bank\",\"message\":\"Log in\"}")}\","
            + $"\"oobsign\":\"{Encoded("{\"organization\":\"Bank\",\"message\":\"Sign\"}")}\","
            + "\"correlationId\":\"corr-1\"}}";
        var http = new FakeHttpClientHelper(_ => FakeHttpClientHelper.Json(HttpStatusCode.OK, options));
        var service = new AuthenticationService(http, null, NullLogger.Instance);

        // The bytes 0xfb 0xff encode in standard Base64 as "+/8=", which holds both characters
        // that base64url replaces, plus padding.
        var result = await service.CheckPendingRequestsAsync(new List<string> { Convert.ToBase64String(new byte[] { 0xfb, 0xff }) }, CancellationToken.None);

        Assert.Equal(AuthenticationSessionResult.SessionExists, result.Result);
        var body = await http.Requests[0].Content!.ReadAsStringAsync();
        // The request body carries the id as "-_8": '+' became '-', '/' became '_' and the '='
        // padding was dropped.
        Assert.Contains("\"credentialIds\":[\"-_8\"]", body);
        // The extensions come back in the order auth, sign, correlation id, which the casts below
        // rely on.
        var extensions = service.GetAuthSessionExtensions();
        Assert.Equal(("Bank", "Log in"), (((OobAuthExtensionRequest)extensions[0]).Organization, ((OobAuthExtensionRequest)extensions[0]).Message));
        Assert.Equal("Sign", ((OobSignExtensionRequest)extensions[1]).Message);
        Assert.Equal("corr-1", ((OobAuthCorrelationIdRequest)extensions[2]).CorrelationId);
        Assert.Equal("corr-1", service.GetTransactionId());
        Assert.Equal("corr-1", ApiHandler.CurrentTransactionId);
        // ApiHandler.CurrentTransactionId is static, so it is reset to keep this correlation id
        // out of later tests.
        ApiHandler.CurrentTransactionId = string.Empty;
    }

    [Fact]
    public async Task CheckResultsForMissingRegistrationAndNoSession()
    {
        ApiHandler.NationalAuthenticationServerUrl = RelyingParty.Server;
        // A 403 whose subStatus code is 1201 is read as a missing credential, with
        // subStatus.values giving the missing ids.
        var missing = new AuthenticationService(new FakeHttpClientHelper(_ => FakeHttpClientHelper.Json(HttpStatusCode.Forbidden,
            """{"messages":["missing"],"subStatus":{"code":1201,"values":["id1","id2"]}}""")), null, NullLogger.Instance);
        // A 204 with no body means the server holds no pending session.
        var none = new AuthenticationService(new FakeHttpClientHelper(_ => new HttpResponseMessage(HttpStatusCode.NoContent)), null, NullLogger.Instance);

        var missingResult = await missing.CheckPendingRequestsAsync(new List<string> { "AQ==" }, CancellationToken.None);
        var noneResult = await none.CheckPendingRequestsAsync(new List<string> { "AQ==" }, CancellationToken.None);
        // An empty id list yields MissingCredential, even though this service's server would
        // answer 204.
        var emptyResult = await none.CheckPendingRequestsAsync(new List<string>(), CancellationToken.None);

        Assert.Equal(AuthenticationSessionResult.MissingCredential, missingResult.Result);
        Assert.Equal(new[] { "id1", "id2" }, missingResult.MissingCredentialIds);
        Assert.Equal(AuthenticationSessionResult.NoSessionExists, noneResult.Result);
        Assert.Equal(AuthenticationSessionResult.MissingCredential, emptyResult.Result);
    }
}
