using PribeTix.Model;
using PribeTix.Model.DCO;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PribeTix.Model
{
    /// <summary>
    /// Queue consuming unit containing a long running service watching the input queue  
    /// uploading new coming files to Torderel Unternehmen online.
    /// </summary>
    public class FirstUploadConsumer : UploadConsumerBase
    {

        #region public constructor

        /// <summary>
        /// Queue consuming unit containing a long running service watching the input queue
        /// uploading new coming files to Torderel Unternehmen online.
        /// </summary>
        /// <param name="dcoUploadService">[Dependency Injection]Service for upload document to TORDEREL Unternehmen Online.</param>
        /// <param name="driveMappingCacheService">Service for cache drive mapping</param>
        /// <param name="documentTypeCacheService">Service for cache document types</param>
        /// <param name="appSettings">[Config settings]Application settings from json file.</param>
        /// <param name="settingsService">[Dependency Injection]Service to access setting informations from config file.</param>
        /// <param name="uploadFlowControllerService">[Dependency Injection]Service to handle upload flow and preparation.</param>
        /// <param name="firstUploadQueue">Input firstUploadQueue (Producer/Consumer pattern).</param>
        /// <param name="retryUploadQueue">Output retryUploadQueue (Producer/Consumer pattern).</param>
        /// <param name="packageStorageDictionary">Dictionary with all files 'in progress'/uploaded by guid, waiting for 
        /// the rest of the package in Second Upload State to start/proceed upload job.</param>
        /// <param name="uploadedDocumentsQueue">Output uploadedDocumentsQueue (Producer/Consumer pattern).</param>
        /// <param name="parallelUploadAvailable">Semaphore to sync parallel uploads.</param>
        /// <param name="threadCounter">Refers to counting uploads (ThreadCounter is thread safe).</param>
        /// <param name="retryTimeSpanSecs">[Config settings]Time delay between to retries.</param>
        /// <param name="retryLimit">[Config settings]Retry limit if upload is failed.</param>
        /// <param name="stopUploadSignal">Signal for stop flag to suspend new uploads</param>
        /// <param name="parallelUploadAvailableFilesInZips">Semaphore to sync parallel uploads.</param>
        /// <param name="threadCounterFilesInZip">Refers to counting uploads (ThreadCounter is thread safe).</param>
        public FirstUploadConsumer(DCO.IDcoUploadService dcoUploadService,
                              IDriveMappingCacheService driveMappingCacheService,
                              IDocumentTypeCacheService documentTypeCacheService,
                              AppSettings appSettings,
                              ISettingsService settingsService,
                              IUploadFlowControllerService uploadFlowControllerService,
                              BlockingQueue<DocumentInProgress> firstUploadQueue,
                              BlockingQueue<Tuple<DateTime, DocumentInProgress>> retryUploadQueue,
                              Dictionary<Guid, List<DocumentInProgress>> packageStorageDictionary,
                              BlockingQueue<DocumentInProgress> uploadedDocumentsQueue,
                              SemaphoreSlim parallelUploadAvailable,
                              ThreadCounter threadCounter,
                              SemaphoreSlim parallelUploadAvailableFilesInZips,
                              ThreadCounter threadCounterFilesInZip,
                              int retryTimeSpanSecs,
                              int retryLimit,
                              ManualResetEvent stopUploadSignal) :
            base(dcoUploadService,
                 driveMappingCacheService,
                 documentTypeCacheService,
                 appSettings,
                 settingsService,
                 uploadFlowControllerService,
                 firstUploadQueue,
                 retryUploadQueue,
                 packageStorageDictionary,
                 uploadedDocumentsQueue,
                 parallelUploadAvailable,
                 threadCounter,
                 parallelUploadAvailableFilesInZips,
                 threadCounterFilesInZip,
                 retryTimeSpanSecs,
                 retryLimit,
                 stopUploadSignal)
        {
            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_ENTRY");

            // The Belege and Personalakte queues are private to this instance. They are filled
            // only by LongRunningFirstUploadConsumer and read only by the two endpoint consumers.
            _firstUploadQueue = firstUploadQueue;
            _firstUploadQueueDco = new BlockingQueue<DocumentInProgress>();
            _firstUploadQueueNpa = new BlockingQueue<DocumentInProgress>();
            // The semaphore and thread counter are shared with the caller. Other consumers given
            // the same instances compete for the same slots and counts.
            _parallelUploadAvailable = parallelUploadAvailable;
            _threadCounter = threadCounter;
            _stopUploadSignal = stopUploadSignal;

            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CTOR_EXIT");
        }
        #endregion

        #region private fields
        private Dictionary<Guid, List<DocumentInProgress>> _packageStorageDictionary;
        private readonly BlockingQueue<DocumentInProgress> _firstUploadQueue;
        private readonly BlockingQueue<DocumentInProgress> _firstUploadQueueDco;
        private readonly BlockingQueue<DocumentInProgress> _firstUploadQueueNpa;
        private Task _consumerTask;

        /// <summary>
        /// Semaphore to restrict nr of tasks to run in parallel.
        /// </summary>
        private readonly SemaphoreSlim _parallelUploadAvailable;

        /// <summary>
        /// Refer to ThreadCounter, a thread safe class to count and document (log out) 
        /// running parallel uploads and uploads in total.
        /// </summary>
        private readonly ThreadCounter _threadCounter;

        /// <summary>
        /// Signals to stop new uploads if true.
        /// </summary>
        private readonly ManualResetEvent _stopUploadSignal;

        #endregion

        #region private methods
        /// <summary>
        /// Dequeue a document entity from the input queue (first in - first out) 
        /// and pass it on to the queue of its endpoint (Belege or Personalakte).
        /// </summary>
        private void LongRunningFirstUploadConsumer()
        {
            // Routes documents by endpoint. It never uploads anything itself, so an upload never
            // blocks it and it does not wait on the stop signal.
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                var cont = true;
                while (cont)
                {
                    // Blocks until the producer enqueues something. FIFO order is kept within each
                    // endpoint queue.
                    var documentInProgress = _firstUploadQueue.Dequeue();

                    try
                    {


                        // Test for end of Queue token (for producer signals last entry)
                        if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.EndOfQueue)
                        {
                            // This token ends the routing loop and is passed on to both endpoint queues.
                            _firstUploadQueueDco.Enqueue(documentInProgress);
                            _firstUploadQueueNpa.Enqueue(documentInProgress);
                            cont = false; // Breaks while loop
                        }
                        else
                        {
                            // The endpoint here comes from Parent.Parent.Client. If any link in
                            // that chain is null, or the endpoint is neither Belege nor
                            // Personalakte, the document matches no branch and is enqueued
                            // nowhere.
                            if (documentInProgress.Parent?.Parent?.Client?.EndpointToUse == EndpointToUse.Belege)
                            {
                                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=SCOPE_ENTRY_DEQUEUED_ENQUEUE_DCODXSO " +
                                    $"fileName={documentInProgress.FileName}");
                                _firstUploadQueueDco.Enqueue(documentInProgress);
                            }
                            else if (documentInProgress.Parent?.Parent?.Client?.EndpointToUse == EndpointToUse.Personalakte)
                            {
                                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=SCOPE_ENTRY_DEQUEUED_ENQUEUE_NPA " +
                                    $"fileName={documentInProgress.FileName}");
                                _firstUploadQueueNpa.Enqueue(documentInProgress);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Only routing errors land here. The document is logged and the loop
                        // continues with the next one.
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Reached only if something outside the per-item try throws, for example Dequeue.
                // Routing to both endpoint queues then stops.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dequeue a document entity from the Belege queue (first in - first out) 
        /// and call the 'UploadOneFileOrStartOrProceedJob'-function in a parallel task 
        /// to upload a document by using the dco-webservice.
        /// </summary>
        private void LongRunningFirstUploadConsumerDco()
        {
            // Belege uploads run in parallel. The number in flight is bounded by
            // _parallelUploadAvailable, and each upload runs on its own task.
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                var cont = true;
                while (cont)
                {
                    var documentInProgress = _firstUploadQueueDco.Dequeue();
                    try
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=SCOPE_ENTRY_DEQUEUED_START_TASK " +
                            $"fileName={documentInProgress.FileName} " +
                            $"documentState={documentInProgress.DocumentState} " +
                            $"queueState={documentInProgress.QueueState} ");

                        // Test for end of Queue token (for producer signals last entry)
                        if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.EndOfQueue)
                        {
                            cont = false; // Breaks while loop
                        }
                        else
                        {
                            // The state is set before waiting on the stop signal, so a document
                            // held by a pause already shows as dequeued.
                            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadDequeued;

                            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CALL_TO target=_stopUploadSignal?.WaitOne");
                            // Blocks while the stop event is reset, so no new upload starts during
                            // a pause. A null signal means no pause at all. Uploads already
                            // running are not interrupted.
                            _stopUploadSignal?.WaitOne();
                            Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=_stopUploadSignal?.WaitOne");
                            // The order matters: pause first, then take a slot, so a paused
                            // consumer holds no semaphore slot. The slot is taken on this
                            // dequeuing thread, so dequeuing stops while all slots are busy. This
                            // method does not release the slot.
                            _parallelUploadAvailable.Wait();
                            // The task is not awaited. An exception inside the lambda faults that
                            // task and never reaches the catch below.
                            Task.Factory.StartNew(() =>
                            {
                                // The counter goes up inside the task, not when the slot is taken.
                                // CurrentCount in the perf log therefore counts only tasks that
                                // have actually started.
                                _threadCounter?.Increase();

                                PerfLog.WritePerfLogEntry("CALL_TO method=UploadOneFileOrStartOrProceedJob", 
                                    documentInProgress, _threadCounter?.CurrentCount, "START");
                                var stopWatch = Stopwatch.StartNew();
                                UploadOneFileOrStartOrProceedJob(documentInProgress);

                                // The decrease comes before the RETURN_FROM entry, so that entry
                                // logs the count without this upload.
                                _threadCounter?.Decrease();
                                PerfLog.WritePerfLogEntry("RETURN_FROM method=UploadOneFileOrStartOrProceedJob", 
                                    documentInProgress, _threadCounter?.CurrentCount, 
                                    stopWatch.Elapsed.ToString(), string.Empty, documentInProgress.FurtherDetails);
                            });
                        }

                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=SCOPE_EXIT_DEQUEUED_START_TASK " +
                            $"fileName={documentInProgress.FileName} " +
                            $"documentState={documentInProgress.DocumentState} " +
                            $"queueState={documentInProgress.QueueState} ");
                    }
                    catch (Exception ex)
                    {
                        // Only errors raised before the task starts land here, such as in logging,
                        // waiting or task creation. The document is logged and skipped.
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                        // The count logged here is the shared parallel count at the moment of the
                        // error.
                        PerfLog.WritePerfLogEntry("SCOPE_ABORT method=UploadOneFileOrStartOrProceedJob", documentInProgress, _threadCounter?.CurrentCount, string.Empty, string.Empty, ex.Message);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }

        /// <summary>
        /// Dequeue a document entity from the Personalakte queue (first in - first out) 
        /// and call the 'UploadOneFileOrStartOrProceedJob'-function one document at a time.
        /// </summary>
        private void LongRunningFirstUploadConsumerNpa()
        {
            // Personalakte uploads run one at a time on this thread. The next document is not
            // dequeued until UploadOneFileOrStartOrProceedJob returns. No semaphore slot or thread
            // counter is used.
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                var cont = true;
                while (cont)
                {
                    var documentInProgress = _firstUploadQueueNpa.Dequeue();
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=CALL_TO target=_stopUploadSignal?.WaitOne");
                    // Unlike the Belege loop, this wait comes before the EndOfQueue check, so
                    // during a pause even the end token waits until the signal is set again.
                    _stopUploadSignal?.WaitOne();
                    Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=RETURN_FROM target=_stopUploadSignal?.WaitOne");

                    try
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=SCOPE_ENTRY_DEQUEUED_NPA " +
                            $"fileName={documentInProgress.FileName} " +
                            $"documentState={documentInProgress.DocumentState} " +
                            $"queueState={documentInProgress.QueueState} ");

                        // Test for end of Queue token (for producer signals last entry)
                        if (documentInProgress.DocumentState == DocumentInProgress.DocumentStateEnum.EndOfQueue)
                        {
                            cont = false; // Breaks while loop
                        }
                        else
                        {
                            // The state is set only for real documents, never for the end token.
                            documentInProgress.QueueState = DocumentInProgress.QueueStateEnum.FirstUploadDequeued;
                            // The parallel count is fixed at 1 in this loop's perf log entries
                            // because uploads here are sequential.
                            PerfLog.WritePerfLogEntry("CALL_TO method=UploadOneFileOrStartOrProceedJob", documentInProgress, 1, "START");
                            var stopWatch = Stopwatch.StartNew();
                            UploadOneFileOrStartOrProceedJob(documentInProgress);
                            PerfLog.WritePerfLogEntry("RETURN_FROM method=UploadOneFileOrStartOrProceedJob", 
                                documentInProgress, 1, stopWatch.Elapsed.ToString(), string.Empty, documentInProgress.FurtherDetails);
                        }

                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + $" event=SCOPE_EXIT_DEQUEUED_NPA " +
                            $"fileName={documentInProgress.FileName} " +
                            $"documentState={documentInProgress.DocumentState} " +
                            $"queueState={documentInProgress.QueueState} ");
                    }
                    catch (Exception ex)
                    {
                        Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                        // This abort entry logs the shared Belege thread count, not the fixed 1
                        // used by this loop's other entries.
                        PerfLog.WritePerfLogEntry("SCOPE_ABORT method=UploadOneFileOrStartOrProceedJob", 
                            documentInProgress, _threadCounter?.CurrentCount, string.Empty, string.Empty, ex.Message);
                    }
                }

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // Reached only for an error outside the per-item try, such as in Dequeue or the
                // stop-signal wait. Personalakte uploads then stop.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }

        }
        #endregion

        #region public methods
        /// <summary>
        /// Starts a Task for a long running consumer.
        /// </summary>
        public void InitializeAndStartUp()
        {
            try
            {
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ENTRY");

                // Start the consumer e.g. task and store the reference in private field _consumerTask.
                _consumerTask = Task.Factory.StartNew(LongRunningFirstUploadConsumerDco);
                // Each line overwrites _consumerTask, so only the routing task's reference is
                // kept. Start order is not critical, because each consumer blocks on its own queue
                // until items arrive.
                _consumerTask = Task.Factory.StartNew(LongRunningFirstUploadConsumerNpa);
                _consumerTask = Task.Factory.StartNew(LongRunningFirstUploadConsumer);

                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_EXIT");
            }
            catch (Exception e)
            {
                // A start failure is rethrown. Any consumers already started keep running.
                Logger.Details.Debug(GetType().Name + "." + MethodBase.GetCurrentMethod()?.Name + " event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(e, "Rethrown Exception");
                throw;
            }
        }
        #endregion
    }
}
