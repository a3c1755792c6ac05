/*
 * A single background consumer takes uploaded documents off a queue one at a time and hands each
 * to the inherited DeleteDocument. The constructor only stores its settings and passes the retry
 * queue and settings to the base class; nothing runs until InitializeAndStartUp starts the loop.
 * Each document is bracketed by START and RETURN_FROM perf entries with the elapsed time. The
 * action is labelled Delete when _finalMoveDirectory is null or empty and Move otherwise. An
 * exception for one document is logged and the loop goes on, and the loop ends only when an
 * EndOfQueue marker is dequeued.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using static PribeTix.Model.DocumentInProgress;

namespace PribeTix.Model
{
    public class FirstDeleteConsumer : DeleteConsumerBase
    {
        /// <summary>
        /// Handle of the started loop; it is stored but not awaited in this class.
        /// </summary>
        private Task _consumerTask;
        private readonly BlockingQueue<DocumentInProgress> _uploadedDocumentsQueue;
        private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryDeleteQueue;
        private readonly int _retryTimeSpanSecs;
        private readonly string _finalMoveDirectory;

        public FirstDeleteConsumer(BlockingQueue<DocumentInProgress> uploadedDocumentsQueue,
            BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryDeleteQueue, int deleteRetryLimit,
            int retryTimeSpanSecs, string finalMoveDirectory, IDriveMappingCacheService driveMappingCacheService) :
            base(retryDeleteQueue,
                deleteRetryLimit, retryTimeSpanSecs, finalMoveDirectory, driveMappingCacheService)
        {
            Logger.Details.Debug($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _uploadedDocumentsQueue = uploadedDocumentsQueue;
            _retryDeleteQueue = retryDeleteQueue;
            _retryTimeSpanSecs = retryTimeSpanSecs;
            _finalMoveDirectory = finalMoveDirectory;
            Logger.Details.Debug($"{GetType().FullName}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <summary>
        /// Each call starts another loop on the same queue, so it is meant to be called once per
        /// instance.
        /// </summary>
        public void InitializeAndStartUp()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _consumerTask = Task.Factory.StartNew(LongRunningFirstDeleteConsumer);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        private void LongRunningFirstDeleteConsumer()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                bool loop = true;
                while (loop)
                {
                    var documentInProgress = _uploadedDocumentsQueue.Dequeue();
                    try
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY");
                        // EndOfQueue is a marker, not a file: nothing is deleted for it and the
                        // loop exits after this pass. One marker stops one consumer.
                        if (documentInProgress.DocumentState == DocumentStateEnum.EndOfQueue)
                        {
                            // Leave loop and wait for disposal of consumer.
                            loop = false;
                        }
                        else
                        {
                            // Marks the document as taken by this stage before the delete runs, so
                            // the state is set even if DeleteDocument throws.
                            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstDeleteDequeued;
                            PerfLog.WritePerfLogEntry("CALL_TO method=DeleteDocument", documentInProgress, null, "START",
                                String.Empty, String.Empty, String.IsNullOrEmpty(_finalMoveDirectory) ? "Delete" : "Move", "", "");
                            var sw = Stopwatch.StartNew();
                            DeleteDocument(documentInProgress);
                            PerfLog.WritePerfLogEntry("RETURN_FROM method=DeleteDocument", documentInProgress, null,
                                sw.Elapsed.ToString(), String.Empty, documentInProgress.FurtherDetails, "", "", "");
                        }

                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                    }
                    catch (Exception ex)
                    {
                        // Per-document failures are logged together with an ABORT_FROM perf entry
                        // carrying the message; the loop then continues with the next document.
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                        PerfLog.WritePerfLogEntry("ABORT_FROM method=DeleteDocument", documentInProgress,
                            null, String.Empty, String.Empty, ex.Message, "", "", "");
                    }
                }

                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Only reached when something outside the per-document try throws, such as
                // Dequeue; the consumer then stops for good.
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
    }
}
