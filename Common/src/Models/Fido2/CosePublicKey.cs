/*
 * Base for COSE public keys: algorithm, key type, and a byte encoding defined by the subclass.
 */
namespace Common.Models.Fido2
{
    public abstract class CosePublicKey
    {
        public CoseAlgorithmIdentifier Alg { get; set; }

        public CoseKeyType KeyType { get; set; }

        public abstract byte[] GetEncoded();
    }
}
