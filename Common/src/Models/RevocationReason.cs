/*
 * Revocation and certificate validation reasons, read from and written to JSON as upper-case
 * strings through JsonStringEnumMemberConverter. Undefined carries no EnumMember value and, as the
 * first member, is the default 0. Every other member maps to a fixed string, such as
 * "NOT_YET_VALID" for NotYetValid or "NOT_CA_CERT" for NotCACert.
 */
using System.Runtime.Serialization;

namespace Common.Models;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum RevocationReason
{
    Undefined,
    [EnumMember(Value = "ALGORITHM_CONSTRAINED")]
    AlgorithmConstrained,
    [EnumMember(Value = "EXPIRED")]
    Expired,
    [EnumMember(Value = "INVALID_SIGNATURE")]
    InvalidSignature,
    [EnumMember(Value = "NOT_YET_VALID")]
    NotYetValid,
    [EnumMember(Value = "REVOKED")]
    Revoked,
    [EnumMember(Value = "UNDETERMINED_REVOCATION_STATUS")]
    UndeterminedRevocationStatus,
    [EnumMember(Value = "UNSPECIFIED")]
    Unspecified,
    [EnumMember(Value = "INVALID_KEY_USAGE")]
    InvalidKeyUsage,
    [EnumMember(Value = "INVALID_NAME")]
    InvalidName,
    [EnumMember(Value = "INVALID_POLICY")]
    InvalidPolicy,
    [EnumMember(Value = "NAME_CHAINING")]
    NameChaining,
    [EnumMember(Value = "NO_TRUST_ANCHOR")]
    NoTrustAnchor,
    [EnumMember(Value = "NOT_CA_CERT")]
    NotCACert,
    [EnumMember(Value = "PATH_TOO_LONG")]
    PathTooLong,
    [EnumMember(Value = "UNRECOGNIZED_CRIT_EXT")]
    UnrecognizedCritExt
}
