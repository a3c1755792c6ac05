/*
 * Dispatches documents from the first upload queue, starting one task per document that calls the
 * inherited UploadOneFileOrStartOrProceedJob. Parallelism is capped by a SemaphoreSlim shared
 * through the constructor: the loop waits on it before each start, so it stops dequeuing while
 * every slot is busy. This class never releases the semaphore, so a slot only comes back through a
 * Release made elsewhere; without one, dispatching halts once the initial count is used. A
 * ThreadCounter, which may be null, is raised and lowered around each upload so that perf entries
 * show how many uploads are running. An EndOfQueue marker ends the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PribeTix.Model.DCO;
using static PribeTix.Model.DocumentInProgress;

namespace PribeTix.Model
{
    public class FirstUploadConsumer : UploadConsumerBase
    {
        private Dictionary<Guid, List<DocumentInProgress>> _packageStorageDictionary;
        private readonly BlockingQueue<DocumentInProgress> _firstUploadQueue;
        private Task _consumerTask;
        /// <summary>
        /// Same instance as the one passed to the base class; its count is the number of uploads
        /// allowed at once.
        /// </summary>
        private readonly SemaphoreSlim _parallelUploadAvailable;
        /// <summary>
        /// May be null; every use goes through ?. so perf entries then log a null count.
        /// </summary>
        private readonly ThreadCounter _threadCounter;


        /// <summary>
        /// Forwards everything to the base class and keeps only the queue, semaphore and counter
        /// that the dispatch loop uses.
        /// </summary>
        public FirstUploadConsumer(IDcoUploadService dcoUploadService,
            IDriveMappingCacheService driveMappingCacheService, AppSettings appSettings, ISettingsService settingsService,
            IUploadFlowControllerService uploadFlowControllerService,
            BlockingQueue<DocumentInProgress> firstUploadQueue,
            BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryUploadQueue,
            Dictionary<Guid, List<DocumentInProgress>> packageStorageDictionary,
            BlockingQueue<DocumentInProgress> uploadedDocumentsQueue, SemaphoreSlim parallelUploadAvailable,
            ThreadCounter threadCounter, SemaphoreSlim parallelUploadAvailableFilesInZips,
            ThreadCounter threadCounterFilesInZip, int retryTimeSpanSecs, int retryLimit) : base(dcoUploadService,
            driveMappingCacheService, appSettings, settingsService, uploadFlowControllerService,
            firstUploadQueue,
            retryUploadQueue, packageStorageDictionary, uploadedDocumentsQueue, parallelUploadAvailable, threadCounter,
            parallelUploadAvailableFilesInZips, threadCounterFilesInZip, retryTimeSpanSecs, retryLimit)
        {
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _firstUploadQueue = firstUploadQueue;
            _parallelUploadAvailable = parallelUploadAvailable;
            _threadCounter = threadCounter;
            Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        /// <summary>
        /// Each call starts another dispatch loop on the same queue and semaphore, so it is meant
        /// to be called once.
        /// </summary>
        public void InitializeAndStartUp()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                _consumerTask = Task.Factory.StartNew(LongRunningFirstUploadConsumer);
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        private void LongRunningFirstUploadConsumer()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");

                bool loop = true;
                while (loop)
                {
                    var documentInProgress = _firstUploadQueue.Dequeue();
                    try
                    {
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                             $"event=SCOPE_ENTRY_DEQUEUED_START_TASK " +
                                             $"fileName={documentInProgress.FileName} " +
                                             $"documentState={documentInProgress.DocumentState} " +
                                             $"queueState={documentInProgress.QueueState} "
                        );

                        // For the marker, no semaphore slot is taken and no task starts. Uploads
                        // already started keep running after the loop ends.
                        if (documentInProgress.DocumentState == DocumentStateEnum.EndOfQueue)
                        {
                            // Leave loop and wait for disposal of consumer.
                            loop = false; 
                        }
                        else
                        {
                            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadDequeued;

                            //paralleluploadavailable is Semaphore will be used to control the concurrent of the thread
                            _parallelUploadAvailable.Wait();

                            // Fire and forget on a separate task
                            Task.Factory.StartNew(
                                () =>
                                {
                                    // Raised inside the task, so the START entry's count includes
                                    // this upload and the RETURN_FROM entry's count, read after
                                    // Decrease, does not.
                                    _threadCounter?.Increase();
                                    PerfLog.WritePerfLogEntry("CALL_TO method=UploadOneFileOrStartOrProceedJob", documentInProgress,
                                        _threadCounter?.CurrentCount, "START", "", "", "", "", "");
                                    var sw = System.Diagnostics.Stopwatch.StartNew();
                                    UploadOneFileOrStartOrProceedJob(documentInProgress);
                                    _threadCounter?.Decrease();
                                    PerfLog.WritePerfLogEntry("RETURN_FROM method=UploadOneFileOrStartOrProceedJob",
                                        documentInProgress, _threadCounter?.CurrentCount, sw.Elapsed.ToString(),
                                        string.Empty, documentInProgress.FurtherDetails, "", "", "");
                                }
                            );

                        }
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                             $"event=SCOPE_EXIT_DEQUEUED_START_TASK " +
                                             $"fileName={documentInProgress.FileName} " +
                                             $"documentState={documentInProgress.DocumentState} " +
                                             $"queueState={documentInProgress.QueueState} "
                        );
                    }
                    catch (Exception ex)
                    {
                        // Covers failures while handling a dequeued document, such as Wait or
                        // StartNew, and not the upload itself; the loop then continues.
                        Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} " +
                                             $"event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                        PerfLog.WritePerfLogEntry("SCOPE_ABORT method=UploadOneFileOrStartOrProceedJob", documentInProgress,
                            _threadCounter?.CurrentCount, String.Empty, String.Empty, ex.Message, "", "", "");
                    }
                }

                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Only reached when something outside the per-document try throws, such as
                // Dequeue; dispatching then stops for good.
                Logger.Details.Debug($"{GetType().Name}.{System.Reflection.MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }


    }
}
