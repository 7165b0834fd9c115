using System.Runtime.Serialization;

namespace Common.Models.Fido2;

/// <summary>
/// Values start at 1, so default(0) is undefined. JSON uses the strings "cross-platform" and
/// "platform".
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum AuthenticatorAttachmentType
{
    /// <summary>
    /// A cross-platform attachment.
    /// </summary>
    [EnumMember(Value = "cross-platform")]
    CrossPlatform = 1,

    /// <summary>
    /// A platform attachment.
    /// </summary>
    [EnumMember(Value = "platform")]
    Platform = 2,

}
