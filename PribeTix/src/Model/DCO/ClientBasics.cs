/*
 * JSON-bound bundle of a client's basics: the Client record, whether document management is
 * available, and one BasicAccountingInformation entry per JSON array element.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PribeTix.Model.DCO
{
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
