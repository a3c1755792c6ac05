/*
 * JSON-bound client record: unsigned client and consultant numbers, a string id, a display name
 * and the endpoint to use, each mapped by its snake_case name.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.DCO
{
    public class Client
    {
        [JsonPropertyName("client_number")]
        public uint ClientNumber { get; set; }

        [JsonPropertyName("consultant_number")]
        public uint ConsultantNumber { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("endpoint_to_use")]
        public EndpointToUse EndpointToUse { get; set; }
    }
}
