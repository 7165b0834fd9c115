/*
 * Holds an attestation statement's algorithm, signature and x5c list of byte arrays, under
 * lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    public class AttestationStatement
    {
        [JsonPropertyName("alg")]
        public CoseAlgorithmIdentifier? Alg { get; set; }

        [JsonPropertyName("sig")]
        public byte[]? Sig { get; set; }

        [JsonPropertyName("x5c")]
        public List<byte[]>? X5c { get; set; }
    }
}
