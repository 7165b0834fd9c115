/*
 * Returns the 32-byte SHA-256 digest of the given bytes.
 */
using System.Security.Cryptography;

namespace Common.Helpers;

public static class HashHelper
{
    public static byte[] Sha256(byte[] data)
    {
        return SHA256.HashData(data);
    }
}
