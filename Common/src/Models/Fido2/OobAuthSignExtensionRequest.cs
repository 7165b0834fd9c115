using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    /// <summary>
    /// Base of the oobauth and oobsign request extensions: the organisation that asks and the
    /// message to show the card holder.
    /// </summary>
    public class OobAuthSignExtensionRequest : OobExtensionRequest
    {
        [JsonPropertyName("organization")]
        public string? Organization { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
