using PribeTix.Model.DCO;
using Serilog;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace PribeTix.Model
{
    /// <summary>
    /// Component to remove files successfully transmitted to Torderel Unternehmen online 
    /// from input directory and move them to archive directory
    /// </summary>
    public class FirstDeleteConsumer : DeleteConsumerBase
    {
        #region private field
        /// <summary>
        /// Holds the task started by InitializeAndStartUp. Nothing in this class awaits it or
        /// observes its exceptions.
        /// </summary>
        private Task _consumerTask;
        private readonly BlockingQueue<DocumentInProgress> _uploadedDocumentsQueue;
        /// <summary>
        /// Each retry entry pairs a due time with its document. The queue is passed to the base
        /// class, which fills it.
        /// </summary>
        private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
        private readonly int _retryTimeSpanSecs;
        private readonly EditableSettings _editableSettings;
        #endregion

        #region Constructor
        /// <summary>
        /// Component to watch if packages are successfully transmitted to Torderel Unternehmen online 
        /// and remove package assigned files from input directory.
        /// </summary>
        /// <param name="uploadedDocumentsQueue">Input uploadedDocumentsQueue (Producer/Consumer pattern).</param>
        /// <param name="retryDeleteQueue">Output retryDeleteQueue (Producer/Consumer pattern).</param>
        /// <param name="deleteRetryLimit">[Config setting] number of retries.</param>
        /// <param name="retryTimeSpanSecs">[Config setting] delay time between retries.</param>
        /// <param name="editableSettings">[Config setting] - EditableSettings containing e.g. 
        /// the path where to move successfully transmitted files.</param>
        /// <param name="driveMappingCacheService">Service for cache drive mapping</param>
        public FirstDeleteConsumer(BlockingQueue<DocumentInProgress> uploadedDocumentsQueue,
            BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryDeleteQueue,
            int deleteRetryLimit, int retryTimeSpanSecs, EditableSettings editableSettings, IDriveMappingCacheService driveMappingCacheService)
            : base(retryDeleteQueue, deleteRetryLimit, retryTimeSpanSecs, editableSettings, driveMappingCacheService)
        {
            Logger.Details.Debug(GetType().FullName + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");

            _uploadedDocumentsQueue = uploadedDocumentsQueue;
            _retryDeleteQueue = retryDeleteQueue;
            _retryTimeSpanSecs = retryTimeSpanSecs;
            _editableSettings = editableSettings;

            Logger.Details.Debug(GetType().FullName + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }
        #endregion

        #region public methods
        /// <summary>
        /// Starts a Task for a long running deleting consumer.
        /// </summary>
        public void InitializeAndStartUp()
        {
            // Exceptions while starting the task are logged and rethrown, so the caller learns
            // that the consumer did not start.
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // Start the consumer e.g. task and store the reference in private field _consumerTask.
                _consumerTask = Task.Factory.StartNew(LongRunningFirstDeleteConsumer);
                
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(e, "Rethrown Exception");
                throw;
            }
        }
        #endregion
        #region private methods

        /// <summary>
        /// Watch if packages are successfully transmitted to Torderel Unternehmen online 
        /// and remove package assigned files from input directory.
        /// </summary>
        private void LongRunningFirstDeleteConsumer()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // The loop has one exit: an EndOfQueue token from the producer. Per-item errors
                // are caught inside, so they do not end it.
                var cont = true;
                while(cont)
                {
                    var documentInProgress = _uploadedDocumentsQueue.Dequeue();
                    var retryTime = DateTime.Now.AddSeconds(_retryTimeSpanSecs);

                    try
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ENTRY");

                        // Test for end of Queue token (for producer signals last entry)
                        if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.EndOfQueue)
                        {
                            // The token itself is never deleted or moved. It only stops this
                            // consumer.
                            cont = false; // Breaks while loop
                        }
                        else
                        {
                            // The queue state is set before the delete runs, so a document that
                            // fails still shows it was dequeued here.
                            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstDeleteDequeued;
                            // Personalakte documents use FinalMoveDirectoryNpa. All other
                            // endpoints use FinalMoveDirectory. This endpoint is read from the
                            // document itself, not from its client.
                            var moveDirectory = _editableSettings.FinalMoveDirectory;
                            if (documentInProgress.EndpointToUse == EndpointToUse.Personalakte)
                            {
                                moveDirectory = _editableSettings.FinalMoveDirectoryNpa;
                            }
                            // The "Delete" or "Move" label in the perf log comes only from whether
                            // the chosen directory is null or empty. DeleteDocument makes its own
                            // decision.
                            PerfLog.WritePerfLogEntry("CALL_TO method=DeleteDocument", 
                                documentInProgress, null, "START", "", "", 
                                string.IsNullOrEmpty(moveDirectory) ? "Delete" : "Move");
                            // The stopwatch measures only DeleteDocument, not the dequeue or the
                            // directory lookup.
                            var stopWatch = Stopwatch.StartNew();
                            DeleteDocument(documentInProgress);
                            PerfLog.WritePerfLogEntry("RETURN_FROM method=DeleteDocument", 
                                documentInProgress, null, stopWatch.Elapsed.ToString(), 
                                string.Empty, documentInProgress.FurtherDetails);
                        }

                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_EXIT");
                    }
                    catch (Exception ex)
                    {
                        // A failed document is logged and skipped, and the loop moves on to the
                        // next item. This catch adds nothing to the retry queue.
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                        PerfLog.WritePerfLogEntry("ABORT_FROM method=DeleteDocument", 
                            documentInProgress, null, string.Empty, string.Empty, ex.Message);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                // Reached only for an error outside the per-item try, for example in Dequeue. The
                // task then ends and no more uploaded documents are processed.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(e, "Ignored Exception");
            }
        }
        #endregion
    }
}
