using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    /// <summary>
    /// The relying party of a credential creation: its id (a domain) and a name to show.
    /// </summary>
    public class RelyingParty
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }
}
