using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Tokens.Models;

/// <summary>
/// PKCS #11 key specification type.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum KeySpecType
{
    /// <summary>
    /// The authentication key specification type.
    /// </summary>
    [EnumMember(Value = "auth")]
    Auth,

    /// <summary>
    /// The signing Key specification type.
    /// </summary>
    [EnumMember(Value = "sign")]
    Sign
}
