/*
 * Checks the WebAuthn data Fido2Helper builds with a certificate's RSA key. A registration
 * credential and an assertion are each verified against the certificate, with the signature taken
 * over the authenticator data followed by SHA-256 of the client data JSON, and their authenticator
 * data is taken apart field by field. A third test checks the COSE encoding of an EC key and the
 * JSON of two models.
 */
using Common.Helpers;
using Common.Models;
using Common.Models.Fido2;
using Fido2NetLib;
using PeterO.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Security.Tests.Common;

public class Fido2HelperTests
{
    [Fact]
    public async Task ActivationCredentialVerifiesWithCertificateKey()
    {
        var certificate = TestSupport.CreateCertificate();
        // Algorithm -257 is the COSE identifier for RS256, matching the RSA key the certificate
        // holds.
        var options = CredentialCreateOptions.FromJson("""{"rp":{"id":"127.0.0.1","name":"Test"},"user":{"id":"AQ","name":"u","displayName":"u"},"challenge":"Y2hhbGxlbmdl","pubKeyCredParams":[{"type":"public-key","alg":-257}]}""");

        var credential = await Fido2Helper.CreatePublicKeyCredentialAsync(options, new CertificateSignatureHelper(certificate), "http://127.0.0.1", certificate);

        // The credential id is the SHA-256 of the certificate's DER bytes, so the same certificate
        // always yields the same id.
        Assert.Equal(HashHelper.Sha256(certificate.RawData), credential.RawId);
        var attestation = new AttestationObject(credential.Response!.AttestationObject);
        var clientData = JsonDocument.Parse(credential.Response.ClientDataJson).RootElement;
        Assert.Equal("Y2hhbGxlbmdl", clientData.GetProperty("challenge").GetString());
        Assert.Equal("webauthn.create", clientData.GetProperty("type").GetString());
        Assert.True(TestSupport.VerifiesWith(certificate, attestation.AuthData.Concat(HashHelper.Sha256(credential.Response.ClientDataJson)).ToArray(), attestation.AttStmt!.Sig!));
        var authData = new AuthenticatorData(attestation.AuthData);
        Assert.Equal(credential.RawId, authData.CredentialData!.CredentialId);
        // The COSE RSA key has four entries: key type, algorithm, modulus and exponent.
        Assert.Equal(4, CBORObject.DecodeFromBytes(authData.CredentialData.PublicKey!.GetEncoded()).Count);
        // The first 32 bytes of the authenticator data are SHA-256 of the relying party id, here
        // the text 127.0.0.1.
        Assert.Equal(HashHelper.Sha256(Encoding.UTF8.GetBytes("127.0.0.1")), authData.RpIdHash);
    }

    [Fact]
    public async Task AssertionVerifiesAndCarriesExtensionResults()
    {
        var certificate = TestSupport.CreateCertificate();
        var options = new PublicKeyCredentialRequestOptions { Challenge = new byte[] { 1, 2, 3 }, RpId = "127.0.0.1" };
        var extensions = new OobExtensionRequest[] { new OobSignExtensionRequest { Message = "Sign this" }, new OobAuthCorrelationIdRequest("c1") };

        var assertion = await Fido2Helper.GetPublicKeyCredentialAsync(options, new CertificateSignatureHelper(certificate), "http://127.0.0.1", null, certificate, 0, extensions);

        var response = assertion.Response!;
        Assert.True(TestSupport.VerifiesWith(certificate, response.AuthenticatorData.Concat(HashHelper.Sha256(response.ClientDataJSON)).ToArray(), response.Signature));
        // Byte 32 follows the 32-byte relying party id hash and holds the flags.
        var flags = response.AuthenticatorData[32];
        // 0x01 is user present, 0x04 user verified and 0x80 extension data included; no attested
        // credential data flag is set.
        Assert.Equal(0x80 | 0x04 | 0x01, flags);
        // With no attested credential data, the 4-byte signature counter at bytes 33 to 36 is
        // followed directly by the CBOR extension map.
        var extensionMap = PeterO.Cbor.CBORObject.DecodeFromBytes(response.AuthenticatorData[37..]);
        Assert.Equal("Sign this", extensionMap["oobsign"]["message"].AsString());
        // Only oobsign appears; the correlation id request adds no entry to the authenticator
        // data.
        Assert.Equal(1, extensionMap.Count);
    }

    [Fact]
    public void KeysAndModelsKeepTheirFields()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var certificate = new CertificateRequest("CN=EC Holder", key, HashAlgorithmName.SHA384).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        var ecKey = CBORObject.DecodeFromBytes(new CoseECPublicKey(CoseAlgorithmIdentifier.ES384, certificate).GetEncoded());
        // In a COSE EC2 key, label -1 holds the curve and -2 the x coordinate, which is 48 bytes
        // for P-384.
        Assert.Equal((int)CoseElipticCurveType.P384, ecKey[CBORObject.FromObject(-1)].AsInt32());
        Assert.Equal(48, ecKey[CBORObject.FromObject(-2)].GetByteString().Length);

        Assert.Contains("\"message\":\"Sign this\"", new OobAuthExtensionResult { Message = "Sign this" }.ToJson());
        // CertMetaData keeps its credential id and serial number through a ToJson and FromJson
        // round trip.
        var metaData = CertMetaData.FromJson(new CertMetaData("id1", "u", "i", "o", DateTime.Today, DateTime.Today, "1.0", "s1").ToJson())!;
        Assert.Equal(("id1", "s1"), (metaData.CredentialId, metaData.SerialNumber));
    }
}
