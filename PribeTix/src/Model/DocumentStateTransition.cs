/*
 * Records one step in a document's state history: a label, the state reached, optional details,
 * and the local time at which the record was created.
 */
namespace PribeTix.Model
{
    public class DocumentStateTransition
    {
        public DocumentStateTransition(string documentLabel, DocumentStateEnum documentState, string transitionDetails = null)
        {
            DateTimeStamp = DateTime.Now;
            DocumentLabel = documentLabel;
            DocumentState = documentState;
            TransitionDetails = transitionDetails;
        }

        public DateTime DateTimeStamp { get; set; }
        public string DocumentLabel { get; set; }
        public DocumentStateEnum DocumentState { get; set; }
        public string TransitionDetails { get; set; }

        /// <summary>
        /// This enum is nested here and is a different type from
        /// DocumentInProgress.DocumentStateEnum, even though some member names match.
        /// </summary>
        public enum DocumentStateEnum
        {
            WaitForUpload,
            UploadSucceeded,
            UploadSucceededButMoveOrDeleteFailed,
            UploadFailedFatal,
            UploadCanceledByUser,
            UploadCanceledByLogout,
            UploadCanceledPartiallyByLogout,
            UploadFailedRecoverable,
            UploadFailedFatalPartially,
        }
    }
}
