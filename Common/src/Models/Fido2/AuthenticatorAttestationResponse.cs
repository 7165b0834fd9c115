/*
 * Carries the raw client data JSON bytes and encoded attestation object bytes of a registration
 * response.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    public class AuthenticatorAttestationResponse
    {
        [JsonPropertyName("clientDataJSON")]
        public byte[] ClientDataJson { get; set; }
        [JsonPropertyName("attestationObject")]
        public byte[] AttestationObject { get; set; }
    }
}
