using System.Runtime.Serialization;

namespace Common.Models;

/// <summary>
/// Serialized as the lowercase strings "admin", "user" and "card".
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum ReaderType
{
    [EnumMember(Value = "admin")]
    Administrator,
    [EnumMember(Value = "user")]
    User,
    [EnumMember(Value = "card")]
    Card
}
