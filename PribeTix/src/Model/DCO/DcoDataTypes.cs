/*
 * Data the document server sends and takes, as far as the code uses it. Names in JSON are given
 * where the code shows them (DcoMockData); the others keep their property names.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace PribeTix.Model.DCO
{
    /// <summary>
    /// Which of the server's endpoints serves a client: documents (Belege), the personnel file
    /// (Personalakte, "Npa") or the incoming invoices book.
    /// </summary>
    public enum EndpointToUse
    {
        Belege,
        Personalakte,
        Rechnungseingangsbuch
    }

    public class DocumentType
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// e.g. invoices_received, outgoing_invoices, other_documents, personnel_documents
        /// </summary>
        [JsonPropertyName("category")]
        public string Category { get; set; }

        /// <summary>
        /// "debit", "credit" or absent.
        /// </summary>
        [JsonPropertyName("debitCreditIdentifier")]
        public string DebitCreditIdentifier { get; set; }
    }

    /// <summary>
    /// An uploaded document as the server answers it.
    /// </summary>
    public class Document
    {
        public string Id { get; set; }

        /// <summary>
        /// Name of the document type.
        /// </summary>
        public string DocumentType { get; set; }

        public List<DocumentFileInfo> FileInfos { get; set; }
    }

    public class DocumentFileInfo
    {
        /// <summary>
        /// Size in bytes, as text.
        /// </summary>
        public string Size { get; set; }
    }

    public class DxsoJob
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Status is a value of DocumentInProgress.DxsoJobStatusEnum.
    /// </summary>
    public class DxsoJobStatus
    {
        public string Id { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// Passed to DxsoCreateJob; the code sets nothing in it.
    /// </summary>
    public class DxsoJobCreationInfo
    {
    }

    public class ProtocolEntry
    {
        public string Text { get; set; }
        public string Filename { get; set; }
    }

    /// <summary>
    /// Extensions are lower case without a dot, e.g. "pdf".
    /// </summary>
    public class DuoVersionInfo
    {
        public string[] AllowedFileExtensions { get; set; }
        public string[] AllowedStapleFileExtensions { get; set; }
        public string StapleLogic { get; set; }
    }

    /// <summary>
    /// File extensions the server accepts for a client, valid until ValidUntil.
    /// </summary>
    public class DocTypeCache
    {
        public List<string> ValidDocTypes { get; set; }
        public DateTime ValidUntil { get; set; }
    }

    /// <summary>
    /// Error body of a failed request.
    /// </summary>
    public class ErrorMessage
    {
        public string RequestId { get; set; }
        public string Error { get; set; }
        public string ErrorUri { get; set; }
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// A request the server answered with a failure status, with the body and its parsed error.
    /// </summary>
    public class HttpResponseException : HttpRequestException
    {
        public HttpResponseException(string message, HttpStatusCode statusCode, string responseBody, ErrorMessage error)
            : base(message, null, statusCode)
        {
            ResponseStatusCode = statusCode;
            ResponseBody = responseBody;
            Error = error;
        }

        public HttpStatusCode ResponseStatusCode { get; }
        public string ResponseBody { get; }
        public ErrorMessage Error { get; }
    }
}
