/*
 * Adds the restricted-version Activated flag to the latest-version fields; it is false when the
 * JSON lacks it.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.UpdateService
{
    public class RestrictedVersionInfo : LatestVersionInfo
    {
        [JsonPropertyName("activated")]
        public bool Activated { get; set;}
    }
}
