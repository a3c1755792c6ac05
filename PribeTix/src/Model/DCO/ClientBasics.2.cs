/*
 * Holds one client's basic data as deserialized from JSON: the client record, whether document
 * management is available, and its accounting information entries.
 */
namespace PribeTix.Model.DCO
{
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    public class ClientBasics
    {
        [JsonPropertyName("client")]
        public Client Client { get; set; }

        [JsonPropertyName("is_document_management_available")]
        public bool IsDocumentManagementAvailable { get; set; }

        [JsonPropertyName("basic_accounting_information")]
        public List<BasicAccountingInformation> BasicAccountingInformation { get; set; }
    }
}
