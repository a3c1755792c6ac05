/*
 * Records one state change of a document, labelled and stamped with the local time of
 * construction; the optional details default to null.
 */
using System;

namespace PribeTix.Model
{
    public class DocumentStateTransition
    {
        public DateTime DateTimeStamp { get; set; }
        public string DocumentLabel { get; set; }
        public DocumentStateEnum DocumentState { get; set; }
        public string TransitionDetails { get; set; }

        public DocumentStateTransition(string documentLabel, DocumentStateEnum documentState, string transitionDetails = null)
        {
            DateTimeStamp = DateTime.Now;
            DocumentLabel = documentLabel;
            DocumentState = documentState;
            TransitionDetails = transitionDetails;
        }

        /// <summary>
        /// Members have no explicit values, so the numbers in the trailing comments follow
        /// declaration order; inserting a member shifts every later value.
        /// </summary>
        public enum DocumentStateEnum
        {
            WaitForUpload, // 0
            UploadSucceeded, // 1
            UploadSucceededButMoveOrDeleteFailed, // 2
            UploadFailedFatal, // 3
            UploadCanceledByUser, // 4
            UploadCanceledByLogout, // 5
            UploadCanceledPartiallyByLogout, // 6
            UploadFailedRecoverable, // 7
            UploadFailedFatalPartially, // 8

        }

    }
}
