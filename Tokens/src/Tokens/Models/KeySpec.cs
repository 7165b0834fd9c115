/*
 * JSON data object pairing an algorithm, its specification text, a key spec type and a key id,
 * each written under the short property name given in its attribute.
 */
using System;
using Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace Tokens.Models
{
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
}
