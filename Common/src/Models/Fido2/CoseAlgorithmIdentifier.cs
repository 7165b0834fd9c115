/*
 * COSE algorithm identifiers with their registered negative numbers, covering RSA and ECDSA
 * signature variants.
 */
namespace Common.Models.Fido2;

/// <summary>
/// Algorithm
/// See https://www.rfc-editor.org/rfc/rfc8152.html
/// </summary>
public enum CoseAlgorithmIdentifier
{
    RS1 = -65535,
    RS256 = -257,
    RS384 = -258,
    RS512 = -259,
    ES256 = -7,
    ES384 = -35,
    ES512 = -36
}
