/*
 * Attestation preference with one member, Direct, serialized as "direct" and numbered 1.
 */
using System.Runtime.Serialization;

namespace Common.Models.Fido2;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum AttestationType
{
    [EnumMember(Value = "direct")]
    Direct = 1
}
