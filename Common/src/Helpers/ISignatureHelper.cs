/*
 * Signs byte data asynchronously and verifies a signature against given signed bytes.
 */
namespace Common.Helpers;
public interface ISignatureHelper
{
    Task<byte[]> SignAsync(byte[] signData);
    bool Verify(byte[] signedData, byte[] signature);
}
