/*
 * Wraps challenge bytes, serialized in JSON under the name value.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    public class Challenge
    {
        [JsonPropertyName("value")]
        public byte[] Value { get; set; }
    }
}
