using System;
using Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Token.Models
{
    /// <summary>
    /// Key description exchanged as JSON; the property names below form the wire format, so
    /// renaming them changes what is sent and read.
    /// </summary>
    public class KeySpec : JsonData<KeySpec>
    {
        [JsonProperty("alg")]
        public AlgorithmType Algorithm { get; set; }

        [JsonProperty("spec")]
        public string Specification { get; set; } // Algorithm specification: Integer(rsa) or CurveName(ec)

        [JsonProperty("type")]
        public KeySpecType Type { get; set; }

        [JsonProperty("keyId")]
        public string KeyId{ get; set; }
        
    }

    /// <summary>
    /// Serialized as the EnumMember string value rather than as a number; an unknown string fails
    /// deserialization.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum AlgorithmType
    {
        [EnumMember(Value = "rsa")]
        Rsa,
    }
    
    /// <summary>
    /// Written as "auth" or "sign" in JSON; adding a member needs a matching EnumMember value.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum KeySpecType
    {
        [EnumMember(Value = "auth")]
        Auth,
        [EnumMember(Value = "sign")]
        Sign,
    }
}
