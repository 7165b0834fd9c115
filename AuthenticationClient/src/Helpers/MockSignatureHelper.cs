using Common.Helpers;
using System.Security.Cryptography;

namespace AuthenticationClient.Helpers;

/// <summary>
/// Signs with a key of its own, made when it is created, in place of a card (SHA-256 with RSA
/// PKCS#1); it verifies only its own signatures.
/// </summary>
public class MockSignatureHelper : ISignatureHelper
{
    private readonly RSA key = RSA.Create(2048);

    public Task<byte[]> SignAsync(byte[] signData)
    {
        return Task.FromResult(key.SignData(signData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public bool Verify(byte[] signedData, byte[] signature)
    {
        return key.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
