/*
 * Records one outgoing request: when it started, when it ended or was aborted, and the uploaded
 * byte count.
 */
using System;

namespace PribeTix.Model
{
    public class OutgoingRequestItem
    {
        public DateTime EntryTime { get; set; }
        public DateTime ExitOrAbortTime { get; set; }
        [Obsolete("429 handled locally", true)]
        public bool? WasAbortedWithTooManyRequests { get; set; }
        public long UploadSize { get; set; }
    }
}
