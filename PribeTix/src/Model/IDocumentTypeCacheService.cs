using PribeTix.Model.DCO;

namespace PribeTix.Model
{
    /// <summary>
    /// Keeps the document types per client, so they are not asked from the server every time.
    /// </summary>
    public interface IDocumentTypeCacheService
    {
        /// <summary>
        /// Null when nothing is cached for the client; a cached empty array is a hit.
        /// </summary>
        DocumentType[] GetCachedDocumentTypes(Client client);
        void SetCachedDocumentTypes(Client client, DocumentType[] documentTypes);
    }
}
