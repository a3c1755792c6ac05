/*
 * JSON-bound sequence data; SequenceGuid is read from and written to "sequence_first_guid".
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.DCO
{
    public class CustomMetaData
    {
        [JsonPropertyName("sequence_first_guid")]
        public string SequenceGuid { get; set; }

        [JsonPropertyName("sequence_position")]
        public int SequencePosition { get; set; }
    }
}
