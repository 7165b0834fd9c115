/*
 * COSE elliptic curve numbers: P256 is 1, P384 is 2, P521 is 3.
 */
namespace Common.Models.Fido2;

public enum CoseElipticCurveType
{
    P256 = 1,
    P384 = 2,
    P521 = 3
}
