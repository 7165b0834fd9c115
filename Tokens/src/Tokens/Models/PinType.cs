using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Tokens.Models;

/// <summary>
/// The supported token PIN types.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum PinType
{
    /// <summary>
    /// Regular authentication.
    /// </summary>
    [EnumMember(Value = "basic")]
    Authentication,

    /// <summary>
    /// Qualified signature.
    /// </summary>
    [EnumMember(Value = "signature")]
    Signature
}
