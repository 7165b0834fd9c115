/*
 * Names the requested authenticator attachment and user-verification requirement, serialized under
 * camel-case JSON names.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    public class AuthenticatorSelection
    {
        [JsonPropertyName("authenticatorAttachment")]
        public AuthenticatorAttachmentType AuthenticatorAttachment { get; set; }

        [JsonPropertyName("userVerification")]
        public UserVerificationType UserVerification { get; set; }
    }
}
