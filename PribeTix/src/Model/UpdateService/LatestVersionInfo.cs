/*
 * Receives the update service's latest-version JSON through System.Text.Json, with each property
 * bound to its camel-case field name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PribeTix.Model.UpdateService
{
    public class LatestVersionInfo
    {
        [JsonPropertyName("version")]
        public string? Version { get; set;}
        [JsonPropertyName("readableVersion")]
        public string? ReadableVersion { get; set;}
        [JsonPropertyName("updateType")]
        public string? UpdateType { get; set;}
        /// <summary>
        /// Not nullable, so a response without this field leaves 0 bytes.
        /// </summary>
        [JsonPropertyName("updateSizeBytes")]
        public long UpdateSizeBytes { get; set; }
        [JsonPropertyName("changeLogUri")]
        public string? ChangeLogUri { get; set;}
        [JsonPropertyName("downloadUri")]
        public string? DownloadUri { get; set;}
        [JsonPropertyName("externalDependencies")]
        public List<ExternalDependency>? ExternalDependencies { get; set; }
        /// <summary>
        /// Kept as the raw string from the response and not parsed here.
        /// </summary>
        [JsonPropertyName("mustUpdateDate")]
        public string? MustUpdateDate { get; set; }
    }
}
