/*
 * Serializable record of one mapped drive letter and its network share, with the result and
 * duration of the last existence probe of each root. The JSON names are snake_case. Null probe
 * values mean the probe did not run or did not finish in time.
 */
using System;
using System.Text.Json.Serialization;

namespace PribeTix.Model
{
    public class DriveMapping
    {
        [JsonPropertyName("local_name")]
        public string LocalName { get; set; }
        [JsonPropertyName("remote_name")]
        public string RemoteName { get; set; }
        /// <summary>
        /// Stamped when the mapping is read from the live drives; a carried-over mapping keeps its
        /// earlier stamp.
        /// </summary>
        [JsonPropertyName("metering_date")]
        public DateTime? MeteringDateTime { get; set; }
        [JsonPropertyName("local_root_exists")]
        public bool? LocalRootExists { get; set; }
        [JsonPropertyName("remote_root_exists")]
        public bool? RemoteRootExists { get; set; }
        [JsonPropertyName("local_root_exists_duration")]
        public TimeSpan? LocalRootExistsDuration { get; set; }
        [JsonPropertyName("remote_root_exists_duration")]
        public TimeSpan? RemoteRootExistsDuration { get; set; }
    }
}
