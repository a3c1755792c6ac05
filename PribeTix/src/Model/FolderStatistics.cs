/*
 * Plain per-folder counters for document outcomes. They have no locking, so callers coordinate
 * updates. ToString gives pending/succeeded/fatal/recoverable, for example "2/5/0/1".
 */
namespace PribeTix.Model
{
    public class FolderStatistics
    {
        public uint TotalPendingDocumentsCount { get; set; } = 0;
        public uint TotalFinishedDocumentsCount { get; set; } = 0;
        public uint TotalPendingDocumentsCountOfFilesInZip { get; set; } = 0;

        public uint TotalFinishedDocumentsCountOfFilesInZip { get; set; } = 0;

        public uint PendingDocumentsCount { get; set; } = 0;
        public uint SucceededDocumentsCount { get; set; } = 0;
        public uint FatalFailedDocumentsCount { get; set; } = 0;
        public uint RecoverableFailedDocumentsCount { get; set; } = 0;

        public uint NoDocumentsToUploadCount { get; set; } = 0;
        public uint DocumentsWithWarningCount { get; set; } = 0;

        /// <summary>
        /// Leaves out the totals, zip counts, no-document count and warning count.
        /// </summary>
        public override string ToString()
        {
            return $"{PendingDocumentsCount}/{SucceededDocumentsCount}/{FatalFailedDocumentsCount}/{RecoverableFailedDocumentsCount}";
        }

        /// <summary>
        /// Sets all ten counters back to zero.
        /// </summary>
        public void ResetStatistics()
        {
            TotalPendingDocumentsCount = 0;
            TotalFinishedDocumentsCount = 0;
            PendingDocumentsCount = 0;
            SucceededDocumentsCount = 0;
            FatalFailedDocumentsCount = 0;
            RecoverableFailedDocumentsCount = 0;
            NoDocumentsToUploadCount = 0;
            TotalPendingDocumentsCountOfFilesInZip = 0;
            TotalFinishedDocumentsCountOfFilesInZip = 0;
            DocumentsWithWarningCount = 0;
        }
    }
}
