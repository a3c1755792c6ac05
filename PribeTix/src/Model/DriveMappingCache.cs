/*
 * JSON root of the drive mapping cache file, holding the list of mappings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PribeTix.Model
{
    public class DriveMappingCache
    {
        [JsonPropertyName("drive_mappings")]
        public List<DriveMapping> DriveMappings { get; set; }
    }
}
