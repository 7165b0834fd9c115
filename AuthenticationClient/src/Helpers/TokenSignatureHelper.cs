using Common.Helpers;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tokens.Implementations;
using Tokens.Models;

namespace AuthenticationClient.Helpers;

/// <summary>
/// Signs with the card's key for one certificate (SHA-256 with RSA PKCS#1), under the PIN type that
/// is logged in; verifies with the certificate's public key.
/// </summary>
public class TokenSignatureHelper : ISignatureHelper
{
    private readonly IToken token;
    private readonly X509Certificate2 certificate;
    private readonly PinType pinType;

    public TokenSignatureHelper(IToken token, X509Certificate2 certificate, PinType pinType = PinType.Signature)
    {
        this.token = token;
        this.certificate = certificate;
        this.pinType = pinType;
    }

    public Task<byte[]> SignAsync(byte[] signData)
    {
        var mechanism = new Pkcs11InteropFactories().MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
        return Task.FromResult(token.Sign(pinType, certificate, signData, mechanism));
    }

    public bool Verify(byte[] signedData, byte[] signature)
    {
        return certificate.GetRSAPublicKey()!.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
