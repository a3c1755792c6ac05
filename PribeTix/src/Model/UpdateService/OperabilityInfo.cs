/*
 * Receives the service's operating-system requirements check, and the constants give the
 * Evaluation values the code compares against.
 */
using System.Text.Json.Serialization;

namespace PribeTix.Model.UpdateService
{
    public class OperabilityInfo
    {
        /// <summary>
        /// The mock sets Evaluation to CHECK_OS_CONDITIONAL, which shows these constants are meant
        /// for that field.
        /// </summary>
        public const string CHECK_OS_SUCCEEDED = "SUCCEEDED";
        public const string CHECK_OS_FAILED = "FAILED";
        public const string CHECK_OS_CONDITIONAL = "CONDITIONAL";


        [JsonPropertyName("condition")]
        public string? Condition { get; set; }

        [JsonPropertyName("details")]
        public string? Details { get; set; }

        [JsonPropertyName("extension")]
        public string? Extension { get; set; }

        [JsonPropertyName("evaluation")]
        public string? Evaluation { get; set; }
    }
}
