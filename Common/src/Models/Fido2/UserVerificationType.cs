/*
 * User verification requirement, serialized to JSON as "required", "preferred" or "discouraged";
 * numbering starts at 1, so a default 0 matches no member.
 */
using System.Runtime.Serialization;

namespace Common.Models.Fido2;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum UserVerificationType
{
    [EnumMember(Value = "required")]
    Required = 1,
    [EnumMember(Value = "preferred")]
    Preferred = 2,
    [EnumMember(Value = "discouraged")]
    Discouraged = 3
}
