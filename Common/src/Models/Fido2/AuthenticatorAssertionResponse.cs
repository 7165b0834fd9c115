/*
 * Holds the byte fields of an authenticator's assertion response, each bound by an attribute to a
 * fixed camel-case JSON key.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    /// <summary>
    /// Byte arrays are serialized by System.Text.Json as Base64 strings.
    /// </summary>
    public class AuthenticatorAssertionResponse
    {
        [JsonPropertyName("authenticatorData")]
        public byte[] AuthenticatorData { get; set; }
        [JsonPropertyName("clientDataJSON")]
        public byte[] ClientDataJSON { get; set; }
        [JsonPropertyName("signature")]
        public byte[] Signature { get; set; }
        /// <summary>
        /// This is the only nullable field; with default serializer options, a missing handle is
        /// written as JSON null.
        /// </summary>
        [JsonPropertyName("userHandle")]
        public byte[]? UserHandle { get; set; }
    }
}
