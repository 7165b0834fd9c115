using System.Runtime.Serialization;

namespace Common.Models;

/// <summary>
/// The status the represents state of the credential
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum CredentialStatus
{
    /// <summary>
    /// The credential is new and has not been in use yet.
    /// </summary>
    Undefined,

    /// <summary>
    /// The credential has been used at least once.
    /// </summary>
    [EnumMember(Value = "ACCEPTED")]
    Accepted,

    /// <summary>
    /// The credential has been revoked by the key owner.  Certificate has been returned to signing authority (PostNL).
    /// </summary>
    [EnumMember(Value = "REVOKED")]
    Revoked,

    /// <summary>
    /// The credential has been determined to be revoked, but has not been transferred back to the signing authority.
    /// </summary>
    [EnumMember(Value = "INVALID")]
    Invalid,

    /// <summary>
    /// Credential has not been withdrawn, but has not been used by the owner.
    /// </summary>
    [EnumMember(Value = "NOT_EXECUTED")]
    NotExecuted
};
