using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Tokens.Models;

/// <summary>
/// PKCS #11 key algorithm type.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum AlgorithmType
{
    /// <summary>
    /// The RSA algorithm type.
    /// </summary>
    [EnumMember(Value = "rsa")]
    Rsa,
}
