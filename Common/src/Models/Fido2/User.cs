using System.Text.Json.Serialization;

namespace Common.Models.Fido2
{
    /// <summary>
    /// The user a credential is created for.
    /// </summary>
    public class User
    {
        [JsonPropertyName("id")]
        public byte[]? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }
    }
}
