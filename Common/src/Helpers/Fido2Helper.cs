using Common.Models.Fido2;
using Fido2NetLib;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Common.Helpers;

/// <summary>
/// Builds the FIDO2 responses for a card certificate: the attestation that activates it and the
/// assertion that answers an authentication. Both are signed through the ISignatureHelper over
/// authenticatorData followed by the SHA-256 of clientDataJSON. The credential id is the SHA-256
/// of the certificate's DER bytes, so it can be computed again from the certificate alone.
/// </summary>
public static class Fido2Helper
{
    private const string AttestationFormat = "packed";
    private const string CreateType = "webauthn.create";
    private const string GetRequestType = "webauthn.get";
    private const int AaguidLength = 16;

    public static byte[] GetCredentialId(X509Certificate2 certificate)
    {
        return HashHelper.Sha256(certificate.RawData);
    }

    public static async Task<PublicKeyCredentialCreate> CreatePublicKeyCredentialAsync(CredentialCreateOptions options, ISignatureHelper signatureHelper, string origin, X509Certificate2 certificate)
    {
        var credentialId = GetCredentialId(certificate);
        var clientData = new ClientDataJson { Challenge = Base64Helper.Base64UrlEncode(options.Challenge), Origin = origin, Type = CreateType }.GetEncoded();
        var authenticatorData = new AuthenticatorData
        {
            RpIdHash = HashHelper.Sha256(Encoding.UTF8.GetBytes(options.Rp.Id)),
            Flags = new AuthenticatorFlags { UP = true, UV = true, AT = true },
            SignatureCounter = 0,
            CredentialData = new CredentialData
            {
                Aaguid = new byte[AaguidLength],
                CredentialId = credentialId,
                PublicKey = new CoseRSAPublicKey(CoseAlgorithmIdentifier.RS256, certificate)
            }
        }.GetEncoded();

        var attestationObject = new AttestationObject
        {
            Fmt = AttestationFormat,
            AttStmt = new AttestationStatement
            {
                Alg = CoseAlgorithmIdentifier.RS256,
                Sig = await signatureHelper.SignAsync(authenticatorData.Concat(HashHelper.Sha256(clientData)).ToArray()),
                X5c = new List<byte[]> { certificate.RawData }
            },
            AuthData = authenticatorData
        };

        return new PublicKeyCredentialCreate
        {
            Type = KeyType.PublicKey,
            Id = Base64Helper.Base64UrlEncode(credentialId),
            RawId = credentialId,
            Response = new AuthenticatorAttestationResponse { ClientDataJson = clientData, AttestationObject = attestationObject.GetEncoded() }
        };
    }

    /// <summary>
    /// The oobauth and oobsign requests are answered with their message as extension results under
    /// their own names; other requests (the correlation id) add none. An auth-secret result, when
    /// given, is added too.
    /// </summary>
    public static async Task<PublicKeyCredentialGet> GetPublicKeyCredentialAsync(PublicKeyCredentialRequestOptions options, ISignatureHelper signatureHelper, string origin, OobAuthSecretChallengeExtensionResult? authSecretResult, X509Certificate2 certificate, uint signCount, OobExtensionRequest?[] authExtensions)
    {
        var credentialId = GetCredentialId(certificate);
        var extensions = new Dictionary<string, OobExtensionResult>();
        foreach (var request in authExtensions.OfType<OobAuthSignExtensionRequest>())
        {
            extensions[request.ExtensionKeyName] = new OobAuthExtensionResult { Message = request.Message };
        }
        if (authSecretResult != null)
        {
            extensions[authSecretResult.ExtensionName] = authSecretResult;
        }

        var clientData = new ClientDataJson { Challenge = Base64Helper.Base64UrlEncode(options.Challenge), Origin = origin, Type = GetRequestType }.GetEncoded();
        var authenticatorData = new AuthenticatorData
        {
            RpIdHash = HashHelper.Sha256(Encoding.UTF8.GetBytes(options.RpId ?? string.Empty)),
            Flags = new AuthenticatorFlags { UP = true, UV = true, ED = extensions.Count > 0 },
            SignatureCounter = signCount,
            Extensions = extensions.Count > 0 ? extensions : null
        }.GetEncoded();

        return new PublicKeyCredentialGet
        {
            Type = KeyType.PublicKey,
            Id = Base64Helper.Base64UrlEncode(credentialId),
            RawId = credentialId,
            Response = new AuthenticatorAssertionResponse
            {
                AuthenticatorData = authenticatorData,
                ClientDataJSON = clientData,
                Signature = await signatureHelper.SignAsync(authenticatorData.Concat(HashHelper.Sha256(clientData)).ToArray())
            }
        };
    }
}
