using PribeTix.Model;

namespace PribeTix
{
    /// <summary>
    /// Timing lines of the upload and delete steps, written into the Details log as one
    /// "event=PERF" line with semicolon-separated fields, so they can be cut out and compared.
    /// </summary>
    public static class PerfLog
    {
        /// <param name="label">the step, e.g. "CALL_TO method=DeleteDocument"</param>
        /// <param name="documentInProgress">the document the step works on; may be null</param>
        /// <param name="parallelCount">uploads running at the time, if known</param>
        /// <param name="elapsedOrStart">"START" or the elapsed time of the step</param>
        /// <param name="count">a count belonging to the step, e.g. the files extracted</param>
        /// <param name="details">result details or the exception message</param>
        /// <param name="action">"Delete" or "Move"</param>
        public static void WritePerfLogEntry(string label, DocumentInProgress documentInProgress, int? parallelCount,
            string elapsedOrStart, string count = "", string details = "", string action = "", string extra1 = "", string extra2 = "")
        {
            Logger.Details.Information("event=PERF {Label};{File};{ParallelCount};{ElapsedOrStart};{Count};{Details};{Action};{Extra1};{Extra2}",
                label, documentInProgress?.FullPath, parallelCount, elapsedOrStart, count, details, action, extra1, extra2);
        }
    }
}
