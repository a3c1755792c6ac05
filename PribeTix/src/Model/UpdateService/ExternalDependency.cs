/*
 * Holds one external dependency from an update-service version response, with the JSON field
 * dependencyResourceId bound to Id.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.UpdateService
{
    public class ExternalDependency
    {
        [JsonPropertyName("dependencyResourceId")]
        public string? Id { get; set; }
        [JsonPropertyName("vendor")]
        public string? Vendor { get; set; }
        [JsonPropertyName("name")]
        public string? Name { get; set; }
        [JsonPropertyName("version")]
        public string? Version { get; set; }
    }
}
