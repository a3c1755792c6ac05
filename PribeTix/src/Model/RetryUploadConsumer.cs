/*
 * Takes (retry time, document) pairs from the retry upload queue, waits until each pair's time
 * has come, and hands the document to the inherited UploadOneFileOrStartOrProceedJob again, under
 * the same upload semaphore as the first upload. The upload runs on this loop's thread, so retries
 * go one at a time and in queue order. InitializeAndStartUp starts the loop; an EndOfQueue
 * document ends it.
 */
using System.Diagnostics;
using System.Reflection;
using PribeTix.Model.DCO;
using static PribeTix.Model.DocumentInProgress;

namespace PribeTix.Model
{
    public class RetryUploadConsumer : UploadConsumerBase
    {
        /// <summary>
        /// This is the same queue the base class holds privately, and the loop reads from this
        /// reference. EnqueueRetry in the base writes pairs that fall due retryTimeSpanSecs after
        /// the failure.
        /// </summary>
        private readonly BlockingQueue<Tuple<DateTime, DocumentInProgress>> _retryUploadQueue;
        private Task _consumerTask;
        /// <summary>
        /// This is the same semaphore as in the base and the first upload consumer. The loop takes
        /// a slot and UploadOneFileOrStartOrProceedJob releases it, so first uploads and retries
        /// share one limit.
        /// </summary>
        private readonly SemaphoreSlim _parallelUploadAvailable;
        /// <summary>
        /// May be null, because every use goes through ?.; without a counter the perf log simply
        /// gets no counts.
        /// </summary>
        private readonly ThreadCounter _threadCounter;

        /// <summary>
        /// Passes every argument to the base unchanged and keeps its own references to the three
        /// objects the loop uses, because the base's fields are private.
        /// </summary>
        public RetryUploadConsumer(IDcoUploadService dcoUploadService,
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
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_ENTRY");
            _retryUploadQueue = retryUploadQueue;
            _parallelUploadAvailable = parallelUploadAvailable;
            _threadCounter = threadCounter;
            Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=CTOR_EXIT");
        }

        public void InitializeAndStartUp()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                // With default options, StartNew runs the loop on a thread-pool thread. The loop
                // holds that thread until an EndOfQueue item arrives or an exception leaves it. A
                // second call would start a second loop on the same queue.
                _consumerTask = Task.Factory.StartNew(LongRunningRetryUploadConsumer);
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=RETHROW");
                Logger.Details.Error(ex, "Rethrown Exception");
                throw;
            }
        }

        /// <summary>
        /// A failure with one item is logged and the loop takes the next item. A failure outside
        /// the per-item try ends the loop.
        /// </summary>
        private void LongRunningRetryUploadConsumer()
        {
            try
            {
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ENTRY");
                bool loop = true;
                while (loop)
                {
                    var item = _retryUploadQueue.Dequeue();
                    var documentInProgress = item.Item2;
                    // Item1 is the due time. A retry enqueued at 10:00:00 with retryTimeSpanSecs
                    // 30 is due at 10:00:30. Dequeued at 10:00:12, it waits 18 seconds; dequeued
                    // at 10:00:40, the span is negative and it goes at once.
                    var waitTimeSpan = item.Item1.Subtract(DateTime.Now);
                    if (waitTimeSpan > TimeSpan.Zero)
                    {
                        // Blocks this thread for the whole span, so later pairs wait behind it. An
                        // EndOfQueue pair also waits here, because its check comes afterwards.
                        Task.Run(async () => { await Task.Delay(waitTimeSpan); }).Wait();
                    }

                    try
                    {
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ENTRY " +
                                             $"fileName={documentInProgress.FileName} documentState={documentInProgress.DocumentState}");
                        // The sentinel is not uploaded and takes no semaphore slot.
                        if (documentInProgress.DocumentState == DocumentStateEnum.EndOfQueue)
                        {
                            loop = false;
                        }
                        else
                        {
                            documentInProgress.QueueState = QueueStateEnum.RetryUploadDequeued;
                            // Released by UploadOneFileOrStartOrProceedJob.
                            _parallelUploadAvailable.Wait();
                            _threadCounter?.Increase();
                            PerfLog.WritePerfLogEntry("RETRY - CALL_TO method=UploadOneFileOrStartOrProceedJob", documentInProgress,
                                _threadCounter?.CurrentCount, "START");
                            var stopwatch = Stopwatch.StartNew();
                            // Runs on this thread, so the next pair is taken only after this
                            // upload has finished, including any job status polling in the base.
                            UploadOneFileOrStartOrProceedJob(documentInProgress);
                            _threadCounter?.Decrease();
                            PerfLog.WritePerfLogEntry("RETRY - RETURN_FROM method=UploadOneFileOrStartOrProceedJob", documentInProgress,
                                _threadCounter?.CurrentCount, stopwatch.Elapsed.ToString(), string.Empty, documentInProgress.FurtherDetails);
                        }
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_EXIT");
                    }
                    catch (Exception ex)
                    {
                        // One failing item is logged and skipped so the retries go on; the perf
                        // log gets the exception message instead of a duration.
                        Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=SCOPE_ABORT behaviour=IGNORE_EXCEPTION");
                        Logger.Details.Error(ex, "Ignored Exception");
                        PerfLog.WritePerfLogEntry("RETRY - ABORT_FROM method=UploadOneFileOrStartOrProceedJob", documentInProgress,
                            _threadCounter?.CurrentCount, string.Empty, string.Empty, ex.Message);
                    }
                }
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_EXIT");
            }
            catch (Exception ex)
            {
                // An exception that escapes the loop ends the consumer with only a log entry, and
                // pairs left on the retry queue are no longer taken.
                Logger.Details.Debug($"{GetType().Name}.{MethodBase.GetCurrentMethod()?.Name} event=METHOD_ABORT behaviour=IGNORE_EXCEPTION");
                Logger.Details.Error(ex, "Ignored Exception");
            }
        }
    }
}
