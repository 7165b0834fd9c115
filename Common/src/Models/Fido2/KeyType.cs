/*
 * Credential type with one member, serialized as the string "public-key" in JSON.
 */
using System.Runtime.Serialization;

namespace Common.Models.Fido2;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum KeyType
{
    [EnumMember(Value = "public-key")]
    PublicKey
}
