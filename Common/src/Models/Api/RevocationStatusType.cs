using System.Reflection.Metadata.Ecma335;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// The type of data that is revocation status deliver.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumMemberConverter))]
public enum RevocationStatusType
{
    /// <summary>https://en.wikipedia.org/wiki/Online_Certificate_Status_Protocol</summary>
    [EnumMember(Value = "OCSP")]
    Ocsp,

    /// <summary>https://en.wikipedia.org/wiki/Certificate_revocation_list</summary>
    [EnumMember(Value = "CRL")]
    Crl,

    /// <summary>U2F is another revocation method - using the Universal 2nd Factor protocol https://fidoalliance.org/specs/fido-u2f-v1.2-ps-20170411/fido-u2f-overview-v1.2-ps-20170411.html</summary>
    [EnumMember(Value = "U2F")]
    U2F
};
