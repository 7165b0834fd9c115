// Stand-in for the authentication server (a sign-in service): answers the endpoints that
// Common/src/Api calls, with the status codes and bodies those classes parse, checks the
// client's signatures with the certificate's key, signs the configuration JWT with the test key
// kept here, and has a relying-party side (/rp/v1) to create orders and read their state. State is
// kept in memory. JSON is read and written here with JsonNode, not with the client's model classes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PeterO.Cbor;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var settings = app.Configuration;
var contentRoot = app.Environment.ContentRootPath;
var signerKey = RSA.Create();
signerKey.ImportFromPem(File.ReadAllText(Path.Combine(contentRoot, settings["SignerKey"]!)));
var authority = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(contentRoot, settings["CertificateAuthority"]!)));

var enrollments = new ConcurrentDictionary<string, string>();        // challenge -> person identifier
var credentials = new ConcurrentDictionary<string, Credential>();    // credential id (base64url) -> credential
var orders = new ConcurrentDictionary<string, Order>();              // order ref -> order
var revoked = new ConcurrentDictionary<string, bool>();              // lower-case SHA-1 thumbprints

string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
byte[] FromB64Url(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight((text.Length + 3) / 4 * 4, '='));
string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";
IResult Error(int status, string message, int? subStatus = null, IEnumerable<string>? values = null)
{
    var body = new JsonObject { ["messages"] = new JsonArray(message) };
    if (subStatus != null)
    {
        body["subStatus"] = new JsonObject { ["code"] = subStatus, ["values"] = new JsonArray((values ?? []).Select(v => (JsonNode?)v).ToArray()) };
    }
    return Results.Json(body, statusCode: status);
}
async Task<JsonNode> ReadBody(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject();
bool IssuedByAuthority(X509Certificate2 certificate)
{
    using var chain = new X509Chain();
    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
    chain.ChainPolicy.CustomTrustStore.Add(authority);
    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
    return certificate.Issuer == authority.Subject && chain.Build(certificate);
}
bool Verifies(X509Certificate2 certificate, byte[] authenticatorData, byte[] clientData, byte[] signature) =>
    certificate.GetRSAPublicKey()!.VerifyData(authenticatorData.Concat(SHA256.HashData(clientData)).ToArray(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
// A sign order allows the signature credentials (non-repudiation), any other order the authentication ones.
bool ForSigning(X509Certificate2 certificate) =>
    certificate.Extensions.OfType<X509KeyUsageExtension>().Any(usage => usage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation));
(string challenge, string origin, string type) ReadClientData(byte[] clientData)
{
    var node = JsonNode.Parse(clientData)!;
    return ((string)node["challenge"]!, (string)node["origin"]!, (string)node["type"]!);
}

// Configuration: a JWT (RS256) whose claims are the configuration values, and the hash of them.
string ConfigurationJwt(out string hash)
{
    var values = new JsonObject();
    foreach (var setting in settings.GetSection("Configuration").GetChildren())
    {
        values[setting.Key] = setting.Key == "Trusted" ? new JsonArray(setting.GetChildren().Select(c => (JsonNode?)c.Value).ToArray())
            : int.TryParse(setting.Value, out var number) ? number : setting.Value;
    }
    hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(values.ToJsonString()))).ToLowerInvariant();
    values["ConfigurationHash"] = hash;
    values["CreatedTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var header = B64Url(Encoding.UTF8.GetBytes("""{"alg":"RS256","typ":"JWT"}"""));
    var payload = B64Url(Encoding.UTF8.GetBytes(values.ToJsonString()));
    var signature = signerKey.SignData(Encoding.ASCII.GetBytes($"{header}.{payload}"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return $"{header}.{payload}.{B64Url(signature)}";
}

app.MapGet("/api/version-check/v2/valid", (string? appVersion, string? osVersion, string? osType, string? deviceType, string? deviceModel) =>
    Results.Json(new JsonObject
    {
        ["allowOsVersion"] = settings.GetValue<bool>("VersionCheck:AllowOsVersion"),
        ["allowAppVersion"] = settings.GetValue<bool>("VersionCheck:AllowAppVersion"),
        ["allowBiometrics"] = settings.GetValue<bool>("VersionCheck:AllowBiometrics")
    }));

app.MapGet("/api/client-configuration/v2/config", (string? hash) =>
{
    var jwt = ConfigurationJwt(out var current);
    return Results.Json(new JsonObject { ["config"] = hash == current ? "" : jwt, ["hash"] = current });
});

app.MapGet("/api/client-messages/v1/messages", (string? platform) =>
    Results.Json(new JsonArray(settings.GetSection("Messages").GetChildren().Select(m => (JsonNode?)new JsonObject { ["title"] = m["title"], ["message"] = m["message"] }).ToArray())));

app.MapPost("/api/ra/v1/connect", async (HttpRequest request) =>
{
    var personId = (string?)(await ReadBody(request))["personIdentifier"];
    if (string.IsNullOrEmpty(personId))
    {
        return Error(400, "Missing person identifier", 1101);
    }
    var challenge = B64Url(RandomNumberGenerator.GetBytes(32));
    enrollments[challenge] = personId;
    return Results.Json(new JsonObject
    {
        ["rp"] = new JsonObject { ["id"] = request.Host.Host, ["name"] = "Jalvetor eID" },
        ["user"] = new JsonObject { ["id"] = B64Url(Encoding.UTF8.GetBytes(personId)), ["name"] = personId, ["displayName"] = personId },
        ["challenge"] = challenge,
        ["pubKeyCredParams"] = new JsonArray(new JsonObject { ["type"] = "public-key", ["alg"] = -257 }),
        ["timeout"] = 60000,
        ["attestation"] = "direct"
    });
});

app.MapPost("/api/ra/v1/activate", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var clientData = Convert.FromBase64String((string)body["response"]!["clientDataJSON"]!);
    var (challenge, origin, type) = ReadClientData(clientData);
    if (!enrollments.TryRemove(challenge, out var personId))
    {
        return Error(400, "No enrollment for the challenge", 1109);
    }
    var attestation = CBORObject.DecodeFromBytes(Convert.FromBase64String((string)body["response"]!["attestationObject"]!));
    var authenticatorData = attestation["authData"].GetByteString();
    var certificate = X509CertificateLoader.LoadCertificate(attestation["attStmt"]["x5c"][0].GetByteString());
    var credentialId = SHA256.HashData(certificate.RawData);
    var idLength = authenticatorData[53] << 8 | authenticatorData[54];
    if (origin != Origin(request) || type != "webauthn.create"
        || !authenticatorData[..32].SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(request.Host.Host)))
        || !authenticatorData[55..(55 + idLength)].SequenceEqual(credentialId)
        || !Verifies(certificate, authenticatorData, clientData, attestation["attStmt"]["sig"].GetByteString()))
    {
        return Error(400, "The registration data could not be validated", 1119);
    }
    if (!IssuedByAuthority(certificate) || CertificateHelperPersonId(certificate) != personId || revoked.ContainsKey(certificate.Thumbprint.ToLowerInvariant()))
    {
        return Error(400, "The certificate could not be registered", 1112);
    }
    credentials[B64Url(credentialId)] = new Credential(personId, certificate);
    return Results.Json(new JsonObject { ["certificate"] = Convert.ToBase64String(certificate.RawData) });
});

string? CertificateHelperPersonId(X509Certificate2 certificate) =>
    certificate.SubjectName.EnumerateRelativeDistinguishedNames().FirstOrDefault(name => name.GetSingleElementType().Value == "2.5.4.5")?.GetSingleElementValue();

app.MapPost("/api/auth/v1/start", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var ids = body["credentialIds"]?.AsArray().Select(id => (string)id!).ToList() ?? [];
    if (ids.Count == 0)
    {
        return Error(400, "Missing credentials", 1200);
    }
    var missing = ids.Where(id => !credentials.ContainsKey(id)).ToList();
    if (missing.Count > 0)
    {
        return Error(403, "Missing registration for credentials", 1201, missing);
    }
    if (ids.Any(id => revoked.ContainsKey(credentials[id].Certificate.Thumbprint.ToLowerInvariant())))
    {
        return Error(401, "The credential is revoked");
    }
    var persons = ids.Select(id => credentials[id].PersonId).ToHashSet();
    var autoStartToken = (string?)body["autostartToken"];
    var order = orders.Values.Where(o => o.State == "pending" && persons.Contains(o.PersonId))
        .FirstOrDefault(o => string.IsNullOrEmpty(autoStartToken) || o.AutoStartToken == autoStartToken);
    if (order == null)
    {
        return Results.NoContent();
    }
    order.Challenge = B64Url(RandomNumberGenerator.GetBytes(32));
    var extension = new JsonObject { ["organization"] = order.Organization, ["message"] = order.Message };
    return Results.Json(new JsonObject
    {
        ["challenge"] = order.Challenge,
        ["timeout"] = 180000,
        ["rpId"] = request.Host.Host,
        ["allowCredentials"] = new JsonArray(ids.Where(id => credentials[id].PersonId == order.PersonId && ForSigning(credentials[id].Certificate) == order.Sign).Select(id => (JsonNode?)new JsonObject { ["type"] = "public-key", ["id"] = id }).ToArray()),
        ["userVerification"] = "required",
        ["extensions"] = new JsonObject
        {
            [order.Sign ? "oobsign" : "oobauth"] = B64Url(Encoding.UTF8.GetBytes(extension.ToJsonString())),
            ["correlationId"] = order.OrderRef
        }
    });
});

app.MapPost("/api/auth/v1/complete", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var response = body["response"]!;
    var clientData = Convert.FromBase64String((string)response["clientDataJSON"]!);
    var authenticatorData = Convert.FromBase64String((string)response["authenticatorData"]!);
    var (challenge, origin, type) = ReadClientData(clientData);
    var order = orders.Values.FirstOrDefault(o => o.State == "pending" && o.Challenge == challenge);
    if (order == null)
    {
        return Error(400, "No order for the challenge", 1218);
    }
    if (!credentials.TryGetValue((string)body["id"]!, out var credential) || credential.PersonId != order.PersonId)
    {
        return Error(401, "Unknown credential", 1201);
    }
    if (origin != Origin(request) || type != "webauthn.get"
        || !authenticatorData[..32].SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(request.Host.Host)))
        || !Verifies(credential.Certificate, authenticatorData, clientData, Convert.FromBase64String((string)response["signature"]!)))
    {
        return Error(400, "The authentication data could not be validated", 1203);
    }
    var extensions = (authenticatorData[32] & 0x80) != 0 ? CBORObject.DecodeFromBytes(authenticatorData[37..]) : CBORObject.NewMap();
    var echoed = extensions.GetOrDefault(order.Sign ? "oobsign" : "oobauth", null)?.GetOrDefault("message", null)?.AsString();
    if (echoed != order.Message)
    {
        return Error(400, "The signed message does not match the order", 1205);
    }
    order.State = "complete";
    order.Certificate = Convert.ToBase64String(credential.Certificate.RawData);
    return Results.Json(new JsonObject { ["message"] = "Order completed" });
});

app.MapGet("/api/auth/v1/cancel", (string? challenge) =>
{
    var order = orders.Values.FirstOrDefault(o => o.State == "pending" && o.Challenge == challenge);
    if (order == null)
    {
        return Error(400, "No order for the challenge", 1218);
    }
    order.State = "cancelled";
    return Results.Json(new JsonObject { ["message"] = "Order cancelled" });
});

app.MapPost("/api/certificate-status/v2/status", async (HttpRequest request) =>
{
    var result = new JsonObject();
    foreach (var encoded in (await ReadBody(request))["certificates"]?.AsArray() ?? [])
    {
        var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)encoded!));
        var thumbprint = certificate.Thumbprint.ToLowerInvariant();
        var (status, reason) = revoked.ContainsKey(thumbprint) ? ("REVOKED", "REVOKED")
            : !IssuedByAuthority(certificate) ? ("INVALID", "NO_TRUST_ANCHOR")
            : DateTime.Now > certificate.NotAfter ? ("INVALID", "EXPIRED")
            : DateTime.Now < certificate.NotBefore ? ("INVALID", "NOT_YET_VALID")
            : ("ACCEPTED", null);
        var data = new JsonObject { ["type"] = "CRL", ["status"] = status };
        if (reason != null) data["reason"] = reason;
        result[thumbprint] = new JsonObject { ["revocationStatusData"] = data, ["levelOfAssurance"] = status == "ACCEPTED" ? settings.GetValue<int>("LevelOfAssurance") : 0 };
    }
    return Results.Json(result);
});

// The relying party's side: orders for a card holder, their state, the registered credentials.
app.MapPost("/rp/v1/orders", async (HttpRequest request) =>
{
    var body = await ReadBody(request);
    var order = new Order((string)body["personIdentifier"]!, (string?)body["organization"] ?? "", (string?)body["message"] ?? "", (bool?)body["sign"] ?? false);
    orders[order.OrderRef] = order;
    return Results.Json(new JsonObject { ["orderRef"] = order.OrderRef, ["autoStartToken"] = order.AutoStartToken });
});

app.MapGet("/rp/v1/orders/{orderRef}", (string orderRef) => orders.TryGetValue(orderRef, out var order)
    ? Results.Json(new JsonObject { ["orderRef"] = orderRef, ["status"] = order.State, ["certificate"] = order.Certificate })
    : Results.NotFound());

app.MapGet("/rp/v1/credentials", (string? personIdentifier) => Results.Json(new JsonArray(credentials
    .Where(c => personIdentifier == null || c.Value.PersonId == personIdentifier)
    .Select(c => (JsonNode?)new JsonObject { ["credentialId"] = c.Key, ["personIdentifier"] = c.Value.PersonId, ["subject"] = c.Value.Certificate.Subject }).ToArray())));

app.MapDelete("/rp/v1/credentials", (string personIdentifier) =>
{
    foreach (var id in credentials.Where(c => c.Value.PersonId == personIdentifier).Select(c => c.Key).ToList()) credentials.TryRemove(id, out _);
    return Results.NoContent();
});

app.MapPost("/rp/v1/revocations/{thumbprint}", (string thumbprint) =>
{
    revoked[thumbprint.ToLowerInvariant()] = true;
    return Results.NoContent();
});

app.MapDelete("/rp/v1/revocations/{thumbprint}", (string thumbprint) =>
{
    revoked.TryRemove(thumbprint.ToLowerInvariant(), out _);
    return Results.NoContent();
});

app.Run();

record Credential(string PersonId, X509Certificate2 Certificate);

class Order(string personId, string organization, string message, bool sign)
{
    public string OrderRef { get; } = Guid.NewGuid().ToString();
    public string AutoStartToken { get; } = Guid.NewGuid().ToString();
    public string PersonId { get; } = personId;
    public string Organization { get; } = organization;
    public string Message { get; } = message;
    public bool Sign { get; } = sign;
    public string State { get; set; } = "pending";
    public string? Challenge { get; set; }
    public string? Certificate { get; set; }
}
