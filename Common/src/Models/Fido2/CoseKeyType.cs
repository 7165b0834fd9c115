/*
 * COSE key type numbers, running from 1 for OKP through 5 for HSS_LMS.
 */
namespace Common.Models.Fido2;

public enum CoseKeyType
{
    OKP = 1,
    EC2 = 2,
    RSA = 3,
    Symmetric = 4,
    HSS_LMS = 5
}
