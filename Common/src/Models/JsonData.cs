using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Models
{
    /// <summary>
    /// This is a base for self-typed models: T must be the deriving class so serialization uses its
    /// members.
    /// </summary>
    public abstract class JsonData<T>
    {
        /// <summary>
        /// Serialize a JSON model to JSON
        /// </summary>
        /// <param name="indented">Indent the JSON data, makes it more human readable</param>
        /// <returns>A JSON string</returns>
        public string ToJson(JsonIgnoreCondition nullValueHandling = JsonIgnoreCondition.WhenWritingNull, bool indented = false)
        {
            // Passing typeof(T) serializes T's full property set. By default null properties are
            // omitted.
            return JsonSerializer.Serialize(this, typeof(T), new JsonSerializerOptions { WriteIndented = indented, DefaultIgnoreCondition = nullValueHandling });
        }

        /// <summary>
        /// Tries to deserialize a JSON string to a Request Model
        /// </summary>
        /// <param name="json">The JSON</param>
        /// <returns>The Request Model</returns>
        public static T? FromJson(string json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }
    }


    public class ReaderInfo : JsonData<ReaderInfo>
    {
        [JsonPropertyName("readerId")]
        public string? ReaderId { get; set; }

        [JsonPropertyName("type")]
        public ReaderType Type { get; set; }

        [JsonPropertyName("hasToken")]
        public bool HasToken { get; set; }

        /// <summary>
        /// Serial number of the token in the reader, or of the card that uses its slot; null when
        /// the reader is empty.
        /// </summary>
        [JsonPropertyName("tokenId")]
        public string? TokenId { get; set; }
    }
}
