/*
 * Keeps the document types per client (by client id) for DocTypesCacheValidityTimeSpanSeconds, so
 * DcoUploadServiceInsistent does not ask the server for them every time. An expired entry counts
 * as missing.
 */
using Microsoft.Extensions.Options;
using PribeTix.Model.DCO;

namespace PribeTix.Model
{
    public class DocumentTypeCacheService : IDocumentTypeCacheService
    {
        private readonly Dictionary<string, Tuple<DateTime, DocumentType[]>> _cache = new();
        private readonly TimeSpan _validity;

        public DocumentTypeCacheService(IOptions<AppSettings> appSettings)
        {
            _validity = TimeSpan.FromSeconds(appSettings.Value.DocTypesCacheValidityTimeSpanSeconds);
        }

        public DocumentType[] GetCachedDocumentTypes(Client client)
        {
            lock (_cache)
            {
                return client?.Id != null && _cache.TryGetValue(client.Id, out var entry) && entry.Item1 > DateTime.Now
                    ? entry.Item2 : null;
            }
        }

        public void SetCachedDocumentTypes(Client client, DocumentType[] documentTypes)
        {
            if (client?.Id == null)
            {
                return;
            }
            lock (_cache)
            {
                _cache[client.Id] = new Tuple<DateTime, DocumentType[]>(DateTime.Now + _validity, documentTypes);
            }
        }
    }
}
