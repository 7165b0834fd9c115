/*
 * Holds the challenge, origin and type of the client data. GetEncoded serializes them with default
 * System.Text.Json options under lowercase names and returns the UTF-8 bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    public class ClientDataJson
    {
        [JsonPropertyName("challenge")]
        public string? Challenge { get; set; }

        [JsonPropertyName("origin")]
        public string? Origin { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        public byte[] GetEncoded()
        {
            return System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this));
        }
    }
}
