/*
 * Builds a COSE EC2 public key from the EC key in an X.509 certificate or PKCS#10 request, reading
 * the point through BouncyCastle. Both constructors set the given algorithm, EC2 key type, curve
 * and affine X and Y coordinates. GetEncoded writes labels 1, 3, -1, -2 and -3 for those fields.
 */
using Org.BouncyCastle.Pkcs;
using PeterO.Cbor;
using System.Security.Cryptography.X509Certificates;

namespace Common.Models.Fido2
{
    public class CoseECPublicKey : CosePublicKey
    {
        public CoseECPublicKey() { }

        public CoseECPublicKey(CoseAlgorithmIdentifier alg, X509Certificate2 x509Cert)
        {
            // The certificate is converted to a BouncyCastle one first. A non-EC key makes the
            // cast null, which leaves both coordinates null.
            var x509Key = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509Cert).GetPublicKey() as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters;
            Alg = alg;
            KeyType = CoseKeyType.EC2;
            CurveType = GetCurveType(x509Key);
            // Each coordinate is a fixed-length big-endian array sized to the field: 32 bytes on
            // P-256 and 66 on P-521.
            XCoordinate = x509Key?.Q.AffineXCoord.GetEncoded();
            YCoordinate = x509Key?.Q.AffineYCoord.GetEncoded();
        }

        public CoseECPublicKey(CoseAlgorithmIdentifier alg, Pkcs10CertificationRequest certificateRequest)
        {
            var x509Key = certificateRequest.GetPublicKey() as Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters;
            Alg = alg;
            KeyType = CoseKeyType.EC2;
            CurveType = GetCurveType(x509Key);
            XCoordinate = x509Key.Q.AffineXCoord.GetEncoded();
            YCoordinate = x509Key.Q.AffineYCoord.GetEncoded();
        }

        /// <summary>
        /// The curve is recorded from the key's field size: 384 is P384, 521 is P521, else P256.
        /// </summary>
        private static CoseElipticCurveType GetCurveType(Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters? key) =>
            key?.Q.Curve.FieldSize switch { 384 => CoseElipticCurveType.P384, 521 => CoseElipticCurveType.P521, _ => CoseElipticCurveType.P256 };

        public CoseElipticCurveType? CurveType { get; set; }
        public byte[] XCoordinate { get; set; }
        public byte[] YCoordinate { get; set; }

        public override byte[] GetEncoded()
        {
            return CBORObject.NewMap()
                .Add(1, KeyType)
                .Add(3, Alg)
                .Add(-1, CurveType)
                .Add(-2, XCoordinate)
                .Add(-3, YCoordinate)
                .EncodeToBytes();
        }
    }
}
